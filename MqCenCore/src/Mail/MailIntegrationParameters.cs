using System;

namespace MqRulesNET
{
    /// <summary>
    /// How a pass of the mail service reads the mailboxes.
    /// </summary>
    public class MailIntegrationParameters
    {
        /// <summary>The most mails read from one mailbox in a pass.</summary>
        public int BundleSize { get; set; } = 50;
        /// <summary>Reduce HTML-only mails to their text.</summary>
        public bool UseTidyDLL { get; set; }
        /// <summary>Read only the mailbox of this address; empty for all.</summary>
        public string OnlyProcessMailbox { get; set; } = "";
        /// <summary>Leave the mails unread on the server and write no marks.</summary>
        public bool Debug { get; set; }
        /// <summary>Start at the first mail of this time instead of after the last one read.</summary>
        public DateTime TimestampFirstEmailToProcess { get; set; } = DateTime.MinValue;
    }
}
