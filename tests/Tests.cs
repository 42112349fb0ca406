/*
 * Tests the service program and MessageWorks against a private registry folder, event logs kept as
 * files, and a loopback SMTP server. Settings writes values where RegHelper and the service read
 * them. ServiceTests starts the executable as a child process with its own registry and event-log
 * folders, or builds MsgService in this process and reaches its private members by reflection.
 * Each MessageWorksTests test gets its own instance, so it has a fresh server, an empty directory
 * and an empty notification list.
 */
using Microsoft.Win32;
using MPULib;
using netDumbster.smtp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

// Mono reads MONO_REGISTRY_PATH once per process, so the tests share one folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MPUService.Tests
{
	static class Settings
	{
		/// <summary>
		/// Field initializers run before the static constructor body, so the folder exists by the
		/// time the variable points at it.
		/// </summary>
		public static readonly string Folder = Temp();

		static Settings()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
		}

		public static string Temp()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		public static void Set(string name, object value)
		{
			// The key path matches the one RegHelper reads. A null value deletes the setting, and
			// false keeps that from throwing when it is already absent.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DORTALIA\MPU"))
			{
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value);
				// Flush writes the value out so that a child process started on the same folder
				// can read it.
				key.Flush();
			}
		}

		public static SimpleSmtpServer Smtp()
		{
			// SmtpServer is never set, so MessageWorks falls back to localhost and reaches this
			// server through the SmtpPort setting alone.
			return Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
		}
	}

	public class ServiceTests
	{
		static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MPUService.exe");
		static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		static Process Run(string program, string arguments, string registry, string eventLog)
		{
			ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			// The child logs into files under the eventLog folder, which Entries then reads back.
			info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
			return Process.Start(info);
		}

		static string Entries(string eventLog)
		{
			// Assertions search the joined text for lines such as "InstanceID: 13\n".
			return string.Join("\n", Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
		}

		static MsgService Service()
		{
			Settings.Set("PickupDirectories", new[] { "/nonexistent" });
			return new MsgService();
		}

		static void Call(MsgService service, string method)
		{
			// If the member is renamed, GetMethod returns null and Invoke fails with
			// NullReferenceException, not with a test message.
			typeof(MsgService).GetMethod(method, Private).Invoke(service, null);
		}

		static System.Timers.Timer Timer(MsgService service)
		{
			return (System.Timers.Timer)typeof(MsgService).GetField("_timer", Private).GetValue(service);
		}

		[Fact]
		public void StartWithoutPickupDirectoriesLogsEvent6AndExits6()
		{
			string eventLog = Settings.Temp();
			// A fresh, empty registry folder means PickupDirectories is absent.
			Process process = Run("mono", Exe, Settings.Temp(), eventLog);
			Assert.True(process.WaitForExit(30000));
			Assert.Equal(6, process.ExitCode);
			// EntryType 1 is EventLogEntryType.Error.
			Assert.Contains("InstanceID: 6\nEntryType: 1\n", Entries(eventLog));
		}

		/// <summary>
		/// Worked cases: absent gives 60000, 5000 is raised to 10000, and 20000 is kept.
		/// </summary>
		[Theory]
		[InlineData(null, 60000)]
		[InlineData(5000, 10000)]
		[InlineData(20000, 20000)]
		public void TimerIntervalDefaultsTo60sAndIsAtLeast10s(object setting, double interval)
		{
			Settings.Set("TimerInterval", setting);
			MsgService service = Service();
			Assert.Equal(interval, Timer(service).Interval);
			Call(service, "OnStop");
		}

		[Fact]
		public void PauseStopsTheTimerAndContinueStartsIt()
		{
			MsgService service = Service();
			Call(service, "OnPause");
			Assert.True(service.Paused);
			Assert.False(Timer(service).Enabled);
			Call(service, "OnContinue");
			Assert.False(service.Paused);
			Assert.True(Timer(service).Enabled);
			Call(service, "OnStop");
		}

		[Fact]
		public void GetSettingTakesEmptyAsAbsentAndGetSettingBoolNonzeroAsTrue()
		{
			// Cases: an empty string falls back to the default, a DWORD of 2 counts as true, and a
			// deleted value counts as false.
			Settings.Set("Test", "");
			Assert.Equal("default", Program.GetSetting("Test", "default"));
			Settings.Set("Test", 2);
			Assert.True(Program.GetSettingBool("Test"));
			Settings.Set("Test", null);
			Assert.False(Program.GetSettingBool("Test"));
		}

		[Fact]
		public void InstallerAddsAManualServiceUnderLocalSystem()
		{
			var installers = new Installer().Installers;
			ServiceInstaller service = installers.OfType<ServiceInstaller>().Single();
			Assert.Equal("MPU Service", service.ServiceName);
			Assert.Equal(ServiceStartMode.Manual, service.StartType);
			Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
		}

		[Fact]
		public void ServiceSendsThePickupDirectoryAndLogsUntilStopped()
		{
			using (SimpleSmtpServer server = Settings.Smtp())
			{
				string dir = Settings.Temp(), eventLog = Settings.Temp();
				File.WriteAllText(Path.Combine(dir, "1.eml"), MessageWorksTests.Mail);
				Settings.Set("PickupDirectories", new[] { dir, dir + "-missing" });
				Settings.Set("TimerInterval", 5000);
				Settings.Set("SmtpPort", server.Configuration.Port);
				// The lock file sits in the pickup directory, but ProcessDir lists only *.eml
				// files, so it is never sent.
				Process process = Run("mono-service", "--no-daemon -l:" + dir + "/mpu.lock " + Exe, Settings.Folder, eventLog);
				// SpinUntil polls the log files for up to 30 seconds until event 13 appears. By
				// then exactly one mail is expected and event 1 must also have been logged.
				Assert.True(SpinWait.SpinUntil(() => Entries(eventLog).Contains("InstanceID: 13\n"), 30000));
				Assert.Equal(1, server.ReceivedEmailCount);
				Assert.Contains("InstanceID: 1\n", Entries(eventLog));
				Process.Start("kill", "-TERM " + process.Id).WaitForExit();
				Assert.True(process.WaitForExit(10000));
			}
		}
	}

	public class MessageWorksTests : IDisposable
	{
		/// <summary>
		/// The message has no X-Sender header, so MessageWorks sends it through the plain
		/// client.Send(message) path.
		/// </summary>
		public const string Mail = "From: a@example.com\r\nTo: b@example.com\r\n\r\nbody\r\n";
		readonly SimpleSmtpServer _server = Settings.Smtp();
		readonly string _dir = Settings.Temp();
		readonly MessageWorks _msg = new MessageWorks();
		readonly List<MessageType> _notifications = new List<MessageType>();

		public MessageWorksTests()
		{
			Settings.Set("SmtpPort", _server.Configuration.Port);
			// The Notification fields are overwritten on each Notify, so this list keeps the
			// history of types.
			_msg.Notification += (sender, e) => _notifications.Add(_msg.NotificationType);
		}

		public void Dispose()
		{
			_server.Dispose();
		}

		void Write(string name, string text)
		{
			File.WriteAllText(Path.Combine(_dir, name), text);
		}

		[Fact]
		public void SendsEachFileWithThePickupEnvelopeAndDeletesIt()
		{
			// The envelope recipient c differs from the To header b. Finding c among the raw SMTP
			// recipients shows that the envelope was used.
			Write("1.eml", "X-Sender: a@example.com\r\nX-Receiver: c@example.com\r\n" + Mail);
			Write("2.eml", Mail);
			_msg.ProcessDir(_dir);
			FieldInfo raw = typeof(SmtpMessage).GetField("rawSmtpMessage", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.Contains(_server.ReceivedEmail.SelectMany(m => ((RawSmtpMessage)raw.GetValue(m)).Recipients), a => a.Address == "c@example.com");
			Assert.DoesNotContain(_server.ReceivedEmail, m => m.Data.Contains("X-Receiver"));
			Assert.Equal(2, _server.ReceivedEmailCount);
			Assert.Empty(Directory.GetFiles(_dir));
			// The last notification is the forced summary sent after the loop.
			Assert.Equal(MessageType.Processed, _msg.NotificationType);
			Assert.True(_msg.NotificationForced);
		}

		[Fact]
		public void EmptyDirectoryIsNoWork()
		{
			_msg.ProcessDir(_dir);
			// With no files, ProcessDir returns before connecting, so exactly one unforced NoWork
			// notification is raised.
			Assert.Equal(MessageType.NoWork, Assert.Single(_notifications));
			Assert.False(_msg.NotificationForced);
		}

		[Fact]
		public void FileThatCannotBeSentStaysAndTheOthersGoOn()
		{
			// The message has no To header and no envelope, so the send throws. The catch leaves
			// the file in place and moves on to 2.eml.
			Write("1.eml", "From: a@example.com\r\n\r\nno recipient\r\n");
			Write("2.eml", Mail);
			_msg.ProcessDir(_dir);
			Assert.Contains(MessageType.Error, _notifications);
			Assert.Equal(1, _server.ReceivedEmailCount);
			Assert.True(File.Exists(Path.Combine(_dir, "1.eml")));
		}

		[Fact]
		public void PausedStopsWithAWarningAndSendsNothing()
		{
			Write("1.eml", Mail);
			// Paused is checked inside the loop after Connect, so the first file stops the run and
			// stays.
			_msg.Paused = true;
			_msg.ProcessDir(_dir);
			Assert.Equal(MessageType.Warning, _msg.NotificationType);
			Assert.Single(Directory.GetFiles(_dir));
		}

		[Fact]
		public void UnreachableServerThrows()
		{
			Write("1.eml", Mail);
			// Connect runs outside the per-file try, so its failure propagates to the caller.
			_server.Stop();
			Assert.ThrowsAny<Exception>(() => _msg.ProcessDir(_dir));
		}
	}
}
