using System;
using System.IO;
using MqCenX20;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// The log of what actions would have done, written in the log modes: a line of LogFile for each,
    /// with the time and the application's current project.
    /// </summary>
    public class MqLogToFile
    {
        private static readonly object _lock = new object();
        private readonly IMqCenApp _app;

        public MqLogToFile(IMqCenApp app)
        {
            _app = app;
        }

        /// <summary>
        /// MqHRITActionExec.Actions.log in the event log's folder.
        /// </summary>
        public static string LogFile => Path.Combine(MqEventLog.LogFolder, "MqHRITActionExec.Actions.log");

        public void LogAction(string text)
        {
            lock (_lock)
            {
                Directory.CreateDirectory(MqEventLog.LogFolder);
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\tproject " + _app?.CurrentProject?.ProjectID + "\t" + text + Environment.NewLine);
            }
        }
    }
}
