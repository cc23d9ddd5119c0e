using System;
using System.Diagnostics;

namespace BusinessService
{
    /// <summary>
    /// Severity codes that some callers cast to the level of EventViewer.log.
    /// </summary>
    public enum system_event_severity_code
    {
        High = 0,
        Information = 2
    }

    /// <summary>
    /// Writes the service's messages to the system event log. Level 0 is an error, 1 a warning
    /// and every other level an information entry.
    /// </summary>
    public class EventViewer
    {
        public const int TYPE_ERROR = 0;
        public const int TYPE_WARN = 1;
        public const int TYPE_INFO = 2;
        public const int TYPE_POSTGRES = 3;

        public enum Level
        {
            Error = TYPE_ERROR
        }

        private string m_source;

        public EventViewer(string i_source)
        {
            m_source = i_source;
            try
            {
                if (!EventLog.SourceExists(m_source))
                {
                    EventLog.CreateEventSource(m_source, "Application");
                }
            }
            catch (Exception)
            {
            }
        }

        public void log(string i_message, int i_level)
        {
            EventLogEntryType entryType = EventLogEntryType.Information;
            if (i_level == TYPE_ERROR)
                entryType = EventLogEntryType.Error;
            else if (i_level == TYPE_WARN)
                entryType = EventLogEntryType.Warning;
            try
            {
                EventLog.WriteEntry(m_source, i_message, entryType);
            }
            catch (Exception)
            {
                // the event log is the last resort; a failure to write it is not passed on
            }
        }

        public void logException(Exception i_exception)
        {
            log(i_exception.GetType().Name + ": " + i_exception.Message + "\n" + i_exception.StackTrace, TYPE_ERROR);
        }
    }
}
