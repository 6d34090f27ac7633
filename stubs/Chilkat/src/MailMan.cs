// Stand-in for Chilkat's MailMan, which can't be had (see Licence.cs): the SMTP members the mail service
// calls and the POP3 members its mailbox reader needs. UnlockComponent refuses every code, so opening the
// SMTP connection, sending and every POP3 call refuse; the settings are kept as given.
using System.Collections.Generic;

namespace Chilkat
{
    public class MailMan
    {
        private const string NotUnlockedReason = "NotUnlocked";

        /// <summary>Seconds.</summary>
        public int ConnectTimeout { get; set; }
        public bool VerboseLogging { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool StartTLS { get; set; }
        public bool SmtpSsl { get; set; }
        public string OAuth2AccessToken { get; set; }
        /// <summary>The POP3 server.</summary>
        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public bool PopSsl { get; set; }

        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";
        /// <summary>The last reply line of the SMTP server: none, since no connection is ever opened.</summary>
        public string LastSmtpStatusMsg { get; private set; } = "";
        /// <summary>The reason of the last failed send, "None" while nothing has failed.</summary>
        public string SmtpFailReason { get; private set; } = "None";

        /// <summary>The purchase check: no code unlocks the component.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastMethodSuccess = false;
            LastErrorText = "UnlockComponent: the unlock code was refused; " + Licence.NotUnlocked;
            return false;
        }

        public bool OpenSmtpConnection() => Refuse(nameof(OpenSmtpConnection), false);

        public bool SendEmail(Email email)
        {
            SmtpFailReason = NotUnlockedReason;
            return Refuse(nameof(SendEmail), false);
        }

        /// <summary>No SMTP connection is ever open, so there is nothing to close.</summary>
        public bool CloseSmtpConnection()
        {
            LastMethodSuccess = true;
            LastErrorText = "";
            return true;
        }

        /// <summary>The number of messages in the POP3 mailbox, -1 on failure.</summary>
        public int GetMailboxCount() => Refuse(nameof(GetMailboxCount), -1);

        /// <summary>The UIDLs of the messages in the POP3 mailbox, null on failure.</summary>
        public StringArray GetUidls() => Refuse<StringArray>(nameof(GetUidls), null);

        public Email FetchEmail(string uidl) => Refuse<Email>(nameof(FetchEmail), null);

        private T Refuse<T>(string method, T result)
        {
            LastMethodSuccess = false;
            LastErrorText = Licence.Refusal(method);
            return result;
        }
    }

    /// <summary>A list of strings, in the order they were put in.</summary>
    public class StringArray
    {
        private readonly List<string> _strings = new List<string>();

        public int Count => _strings.Count;

        public string GetString(int index) => _strings[index];
    }
}
