/*
 * Registers the mail-processing service with Windows, running it as LocalSystem with manual start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MPUService
{
	/// <summary>
	/// RunInstaller(true) lets installation tools such as InstallUtil find and run this installer.
	/// </summary>
	[RunInstaller(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		public Installer()
		{
			ServiceProcessInstaller process = new ServiceProcessInstaller();
			ServiceInstaller serviceAdmin = new ServiceInstaller();

			process.Account = ServiceAccount.LocalSystem;

			// Manual start means the service stays stopped after boot until someone starts it.
			serviceAdmin.StartType = ServiceStartMode.Manual;
			serviceAdmin.ServiceName = "MPU Service";
			serviceAdmin.Description = "Mail Processing Unit windows service. Processes .eml files in mail pickup directory and send them using SMTP.";
			Installers.Add(serviceAdmin);
			Installers.Add(process);
		}
	}
}
