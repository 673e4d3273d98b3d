/*
 * Writes messages and exceptions to the system event log through EventLog.WriteEntry. Every
 * overload funnels into Write. Where not given, the event id defaults to DefaultEventID and the
 * category to 0; exceptions are logged as Error. Logger.SystemEventLog derives from the class so
 * calls can reach it by that nested name. The enums after it supply event ids, categories and
 * result codes.
 */
using System;
using System.Diagnostics;

namespace VellevanX.Core.Logger
{
    /// <summary>Writes the services' messages and exceptions to the system event log.</summary>
    public class SystemEventLog
    {
        /// <summary>
        /// The EXECUTION_EVENT id, 4097, used whenever a caller gives no event id.
        /// </summary>
        public const int DefaultEventID = (int)LogEvents.EXECUTION_EVENT;

        /// <summary>
        /// Protected, so the class is not created directly but can still be derived from, as
        /// Logger.SystemEventLog does.
        /// </summary>
        protected SystemEventLog()
        {
        }

        public static void WriteMessage(string source, string message, EventLogEntryType type)
        {
            Write(source, message, type, DefaultEventID, 0);
        }

        public static void WriteMessage(string source, string message, EventLogEntryType type, int eventID)
        {
            Write(source, message, type, eventID, 0);
        }

        public static void WriteMessage(string source, string message, EventLogEntryType type, int eventID, short category)
        {
            Write(source, message, type, eventID, category);
        }

        /// <summary>
        /// LogEvent values are cast to their int ids; for example, GetShareXML writes event id
        /// 4098.
        /// </summary>
        public static void WriteMessage(string source, string message, EventLogEntryType type, LogEvent eventID, short category)
        {
            Write(source, message, type, (int)eventID, category);
        }

        public static void WriteException(string source, Exception ex)
        {
            // The exception's ToString text is logged, which includes its type, message and stack
            // trace.
            Write(source, ex.ToString(), EventLogEntryType.Error, DefaultEventID, 0);
        }

        public static void WriteException(string source, Exception ex, int eventID)
        {
            Write(source, ex.ToString(), EventLogEntryType.Error, eventID, 0);
        }

        public static void WriteException(string source, Exception ex, int eventID, short category)
        {
            Write(source, ex.ToString(), EventLogEntryType.Error, eventID, category);
        }

        public static void WriteException(string source, Exception ex, LogEvent eventID, short category)
        {
            Write(source, ex.ToString(), EventLogEntryType.Error, (int)eventID, category);
        }

        public static void WriteException(string source, string message, Exception ex)
        {
            // The message comes first, then a newline, then the exception's text.
            Write(source, message + "\n" + ex, EventLogEntryType.Error, DefaultEventID, 0);
        }

        public static void WriteException(string source, string message, Exception ex, int eventID)
        {
            Write(source, message + "\n" + ex, EventLogEntryType.Error, eventID, 0);
        }

        public static void WriteException(string source, string message, Exception ex, int eventID, short category)
        {
            Write(source, message + "\n" + ex, EventLogEntryType.Error, eventID, category);
        }

        /// <summary>
        /// Unlike the other exception overloads, this one lets the caller choose the entry type
        /// instead of fixing it at Error.
        /// </summary>
        public static void WriteException(string source, string message, Exception ex, EventLogEntryType type)
        {
            Write(source, message + "\n" + ex, type, DefaultEventID, 0);
        }

        private static void Write(string source, string message, EventLogEntryType type, int eventID, short category)
        {
            // The source names the entry's origin in the log; eventID and category pass through
            // unchanged.
            EventLog.WriteEntry(source, message, type, eventID, category);
        }
    }

    public static class Logger
    {
        /// <summary>The event log, reached as Logger.SystemEventLog.</summary>
        public class SystemEventLog : VellevanX.Core.Logger.SystemEventLog
        {
        }
    }

    /// <summary>Event ids.</summary>
    public enum LogEvent
    {
        GetShareXML = 4098
    }

    public enum LogEvents
    {
        EXECUTION_EVENT = 4097
    }

    /// <summary>
    /// Shares the value 4097 with LogEvents.EXECUTION_EVENT and
    /// LoggingErrorCodes.WebServiceMessage.
    /// </summary>
    public enum Events
    {
        AttentionRequired = 4097
    }

    public enum Category : short
    {
        None = 0
    }

    public enum ServiceEventCategory : short
    {
        None = 0,
        Mobile = 1
    }

    /// <summary>Result codes of the MDS admin services.</summary>
    public enum ErrorCodes
    {
        Success = 0,
        InvalidAccountToken = 1,
        UnauthorizedAccess = 2,
        XMLSyntaxError = 3,
        OtherError = 4
    }

    public enum LoggingErrorCodes
    {
        WebServiceMessage = 4097
    }
}
