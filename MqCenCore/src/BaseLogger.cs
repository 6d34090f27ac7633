using System;
using System.Collections.Generic;
using System.Text;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The log of one run of an import rule: entries up to its level are kept, to be saved in the
    /// rule's Log field (ImportRule.CommitLog), and every entry also goes to the event log.
    /// </summary>
    public class BaseLogger
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly Stack<int> _levels = new Stack<int>();

        /// <summary>
        /// The most detailed level kept (a MqEventLog.EventLogLevel value).
        /// </summary>
        public int CurrentLogLevel { get; set; } = (int)MqEventLog.EventLogLevel.Normal;

        /// <summary>
        /// Whether verbose entries are kept.
        /// </summary>
        public bool ExtraLogging => CurrentLogLevel >= (int)MqEventLog.EventLogLevel.Verbose;

        /// <summary>
        /// The entries kept since the last Clear.
        /// </summary>
        public string Text => _text.ToString();

        public void LogInformation(string message, MqEventLog.EventLogLevel level = MqEventLog.EventLogLevel.Normal)
        {
            MqEventLog.LogInformation(message, level);
            if ((int)level <= CurrentLogLevel)
            {
                _text.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
            }
        }

        public void Clear()
        {
            _text.Clear();
        }

        /// <summary>
        /// Keeps entries up to this level until PopLevel.
        /// </summary>
        public void PushLevel(MqEventLog.EventLogLevel level)
        {
            _levels.Push(CurrentLogLevel);
            CurrentLogLevel = (int)level;
        }

        public void PopLevel()
        {
            if (_levels.Count > 0)
            {
                CurrentLogLevel = _levels.Pop();
            }
        }
    }
}
