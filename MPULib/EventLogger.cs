using System.Diagnostics;

namespace MPULib
{
	/// <summary>
	/// Writes the service's entries to the event log.
	/// </summary>
	public static class EventLogger
	{
		static string _source;

		/// <summary>
		/// Registers the event source in the log when it isn't yet; later entries are written from it.
		/// </summary>
		public static void PrepareEventLog(string source, string logName)
		{
			if (!EventLog.SourceExists(source))
				EventLog.CreateEventSource(source, logName);
			_source = source;
		}

		/// <summary>
		/// Writes an entry from the prepared source.
		/// </summary>
		public static void WriteEventLog(string message, EventLogEntryType type, int eventId)
		{
			EventLog.WriteEntry(_source, message, type, eventId);
		}
	}
}
