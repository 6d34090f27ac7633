namespace MqRulesNET
{
    /// <summary>
    /// A mail to send: a row of a project's tblMailQueue, or one made by the program. Recipients, CC, BCC
    /// and Attachments hold several entries separated by ';'; a recipient is an address, "Name
    /// &lt;address&gt;", a user's ID or a user's name.
    /// </summary>
    public class MqBaseMail
    {
        public int ID { get; set; }
        /// <summary>The project's message (tblMailIntegrationQueue) the mail sends, 0 when none.</summary>
        public int MessageID { get; set; }
        public string From { get; set; } = "";
        public string Recipients { get; set; } = "";
        public string CC { get; set; } = "";
        public string BCC { get; set; } = "";
        public string Subject { get; set; } = "";
        public string BodyText { get; set; } = "";
        public string Body { set => BodyText = value; }
        public bool HTMLBody { get; set; }
        public string Attachments { get; set; } = "";
        public string ReplyTo { get; set; } = "";
        public bool RequireReceipt { get; set; }
        public int Retry { get; set; }
        /// <summary>The record the mail is about, whose values its macros take; null when none.</summary>
        public MqCenCore.DtsRecord LinkedDtsRecord { get; set; }

        public void AddTo(string display, string address)
        {
            string recipient = string.IsNullOrEmpty(display) ? address : display + " <" + address + ">";
            Recipients = string.IsNullOrEmpty(Recipients) ? recipient : Recipients + ";" + recipient;
        }
    }
}
