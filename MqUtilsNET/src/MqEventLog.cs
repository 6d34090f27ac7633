using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// The program's event log. Each entry is a line of the text file &lt;folder&gt;/&lt;Source&gt;.log, where the
    /// folder is the environment variable MQ_LOG_FOLDER or, without it, MqEventLog under the user's local
    /// application data (~/.local/share/MqEventLog on Linux). An entry is written when its level is not
    /// more detailed than CurrentLogLevel (Normal unless set).
    /// </summary>
    public static class MqEventLog
    {
        /// <summary>
        /// Levels from the least to the most detailed. Names that callers use for the same level share
        /// its value.
        /// </summary>
        public enum EventLogLevel
        {
            None = 0, Always = 0, LogAlways = 0, StraightToFile = 0, Quiet = 0, Critical = 0, CRITICAL = 0,
            CriticalErrorsOnly = 0, MinimumLogging = 0, Important = 0,
            Error = 1, Errors = 1, ErrorMsg = 1, ServiceError = 1, RULE_ERROR = 1,
            Warning = 2,
            Normal = 3, NORMAL = 3, General = 3, Info = 3, Inf = 3, Information = 3, Informative = 3, Basic = 3,
            UserInformation = 3, Service = 3, MqProcessEnd = 3, Normal_CurrentLogLevel = 3, FollowVerboseLevel = 3,
            FilterLowPriority = 3, LOGLEV_INFO_IMPORTS = 3, LOGLEV_INFO_DATA_MOVEMENTS = 3,
            Verbose = 4, VERBOSE = 4, Detailed = 4, Detail = 4, MinimumVerbose = 4,
            Debug = 5, DEBUG = 5, Dbg = 5, Debugging = 5, DebugInformation = 5, DebugError = 5, DBG_DISPLAY = 5,
            Trace = 6
        }

        private static readonly object _lock = new object();

        public static string Source { get; set; } = "MqUtilsNET";

        public static EventLogLevel CurrentLogLevel { get; set; } = EventLogLevel.Normal;

        public static string LogFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("MQ_LOG_FOLDER");
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MqEventLog");
                }
                return folder;
            }
        }

        public static string LogFile => Path.Combine(LogFolder, Source + ".log");

        public static void LogInformation(string message, EventLogLevel level = EventLogLevel.Normal)
        {
            Write("INFO", message, level);
        }

        /// <summary>
        /// An entry of another source: it goes to that source's log file (&lt;source&gt;.log), or to
        /// the file named when one is given.
        /// </summary>
        public static void LogInformation(string message, EventLogLevel level, string source, string file = null)
        {
            Write("INFO", message, level, string.IsNullOrEmpty(file) ? (string.IsNullOrEmpty(source) ? LogFile : Path.Combine(LogFolder, source + ".log")) : file);
        }

        public static void LogInformationDebug(string message)
        {
            Write("DEBUG", message, EventLogLevel.Debug);
        }

        /// <summary>
        /// The text of the value (a StringBuilder, say).
        /// </summary>
        public static void LogInformationDebug(object message)
        {
            LogInformationDebug(message?.ToString());
        }

        public static void LogWarning(string message, EventLogLevel level = EventLogLevel.Warning)
        {
            Write("WARNING", message, level);
        }

        public static void LogError(string message, EventLogLevel level = EventLogLevel.Error)
        {
            Write("ERROR", message, level);
        }

        public static void LogError(Exception ex, EventLogLevel level = EventLogLevel.Error)
        {
            LogError(ex?.ToString(), level);
        }

        /// <summary>
        /// The error with what was being done when it happened.
        /// </summary>
        public static void LogError(Exception ex, string context)
        {
            LogError(context + ": " + ex);
        }

        private static void Write(string kind, string message, EventLogLevel level, string file = null)
        {
            if (level > CurrentLogLevel)
            {
                return;
            }
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file ?? LogFile));
                    File.AppendAllText(file ?? LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + kind + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // The log must never stop its caller.
            }
        }

        public static void LogInformation(string message, MqRulesNET.EventLogLevel level)
        {
            LogInformation(message, (EventLogLevel)level);
        }

        public static void LogWarning(string message, MqRulesNET.EventLogLevel level)
        {
            LogWarning(message, (EventLogLevel)level);
        }

        public static void LogError(string message, MqRulesNET.EventLogLevel level)
        {
            LogError(message, (EventLogLevel)level);
        }
    }
}

namespace MqRulesNET
{
    /// <summary>
    /// The event log's levels as the mail service's rules name them; each has the value of the
    /// MqEventLog.EventLogLevel of the same name.
    /// </summary>
    public enum EventLogLevel
    {
        Info = MqUtilsNET.MqEventLog.EventLogLevel.Info,
        Detailed = MqUtilsNET.MqEventLog.EventLogLevel.Detailed,
        Debug = MqUtilsNET.MqEventLog.EventLogLevel.Debug
    }
}
