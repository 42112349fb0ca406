using MPULib;
using System;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace MPUService
{
	/// <summary>
	/// Service Main Thread
	/// </summary>
	public partial class MsgService : ServiceBase
	{
		System.Timers.Timer _timer = new System.Timers.Timer();
		MessageWorks _msg = new MessageWorks();
		string[] targetDirs;
		public bool Paused;

		/// <summary>
		/// Initializes a new instance of the <see cref="MsgService"/> class.
		/// Sets up listener for Notification event, which is fired by MessageWorks
		/// in case of exceptions or on a normal processing.
		/// </summary>
		public MsgService()
		{
			InitializeComponent();
			EventLogger.PrepareEventLog("MPU", "Application");

			// get array of processable directories
			targetDirs = RegHelper.GetSettingMultiLine("PickupDirectories");
			// With no pickup directories the process exits with code 6, the same number as the
			// event ID written.
			if (targetDirs == null || targetDirs.Length == 0)
			{
				EventLogger.WriteEventLog("Could not get the list of pickup directories from windows registry. Please update PickupDirectories value in HKLM\\SOFTWARE\\DORTALIA\\MPU.", EventLogEntryType.Error, 6);
				Stop();
				Environment.Exit(6);
				return;
			}

			CanPauseAndContinue = true;
			CanStop = true;

			// set up timer
			var interval = RegHelper.GetSettingInt("TimerInterval", 0);
			// A value of 0 means the setting is absent, so the default is 60000 ms. Values below
			// 10000 are raised to that minimum, so 5000 becomes 10000.
			if (interval == 0)
				interval = 60 * 1000; // 60 sec
			if (interval < 10 * 1000) // less than 10 sec
				interval = 10 * 1000; // 10 sec
			_timer.Interval = interval;
			_timer.Elapsed += _timer_Elapsed;

			// subscribe to messages
			_msg.Notification += _msg_Notification;

			StartTimer();
		}

		void _msg_Notification(object sender, EventArgs e)
		{
			switch (_msg.NotificationType)
			{
				// Routine results reach the event log only when forced, as event 1. Warnings and
				// errors are always logged, as event 3.
				case MessageType.Processed:
				case MessageType.NoWork:
					if (!_msg.NotificationForced) // forced notifications are shown in console
						return;
					EventLogger.WriteEventLog(_msg.NotificationMessage, EventLogEntryType.Information, 1);
					break;
				case MessageType.Warning:
					EventLogger.WriteEventLog(_msg.NotificationMessage, EventLogEntryType.Warning, 3);
					break;
				case MessageType.Error:
					EventLogger.WriteEventLog(_msg.NotificationMessage, EventLogEntryType.Error, 3);
					break;
			}
		}

		/// <summary>
		/// Ticker.  All the work is done here.
		/// </summary>
		void _timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// The timer is stopped during a pass so a slow pass cannot overlap the next tick. The
			// interval counts from the end of one pass to the start of the next.
			_timer.Stop();
			foreach (string dir in targetDirs)
			{
				// Returning here leaves the timer stopped. Only StartTimer, on continue or start,
				// restarts it.
				if (this.Paused)
					return;
				// A failure in one directory is logged as event 13, and the pass goes on to the
				// next directory.
				try
				{
					_msg.ProcessDir(dir);
				}
				catch (Exception ex)
				{
					EventLogger.WriteEventLog(String.Format("Error while processing directory {0}:\n{1}", dir, ex.Message), EventLogEntryType.Error, 13);
				}
			}
			_timer.Start();
		}

		protected override void OnStart(string[] args)
		{
			StartTimer();
		}

		protected override void OnStop()
		{
			StopTimer();
		}

		protected override void OnPause()
		{
			StopTimer();
		}

		protected override void OnContinue()
		{
			StartTimer();
		}

		/// <summary>
		/// Sets the Paused flag to false, restarts message processing,
		/// and starts the ticker timer.
		/// </summary>
		void StartTimer()
		{
			this.Paused = false;
			_msg.Paused = false;
			_timer.Start();
		}

		/// <summary>
		/// Sets the Paused flag to true, suspends current message processing,
		/// and stops the ticker timer.
		/// </summary>
		void StopTimer()
		{
			this.Paused = true;
			_msg.Paused = true;
			_timer.Stop();
		}
	}
}
