using MPULib;
using System.Linq;
using System.ServiceProcess;
using System.Timers;

namespace MPUService
{
	static class Program
	{
		/// <summary>
		/// Main service entry point.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] 
            { 
                new MsgService() 
            };
			ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// Returns registry setting value,
		/// If setting is not found, uses the default value.
		/// </summary>
		/// <param name="settingName">Name of setting to get.</param>
		/// <param name="defaultValue">Default value to be used.</param>
		/// <returns>setting value</returns>
		public static string GetSetting(string settingName, string defaultValue)
		{
			// get defaults from HKLM
			string setting = RegHelper.GetSettingString(settingName);
			// An empty string counts as a missing setting, so "" returns defaultValue too.
			if (!string.IsNullOrEmpty(setting))
				return setting;
			return defaultValue;
		}

		/// <summary>
		/// Returns registry setting value.
		/// </summary>
		/// <param name="settingName">Name of setting to get.</param>
		/// <returns>DWORD value as bool (DWORD !=0 = true, DWORD == 0 = false)</returns>
		public static bool GetSettingBool(string settingName)
		{
			// get defaults from HKLM
			// Any nonzero DWORD counts as true, so 2 and 1 both give true.
			return RegHelper.GetSettingInt(settingName) != 0;
		}
	}
}
