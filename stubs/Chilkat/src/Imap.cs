// Stand-in for Chilkat's Imap, which can't be had (see Licence.cs): the members the mail service calls.
// Its settings are kept as given; Connect, Login, SelectMailbox, Search and the fetches refuse, because the
// component is never unlocked. Disconnect has nothing to close.
using System.Collections.Generic;

namespace Chilkat
{
    public class Imap
    {
        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool Ssl { get; set; }
        public bool StartTls { get; set; }
        public bool AutoFix { get; set; }
        public int Port { get; set; }
        public bool PeekMode { get; set; }
        /// <summary>Seconds.</summary>
        public int ConnectTimeout { get; set; }
        /// <summary>Seconds.</summary>
        public int ReadTimeout { get; set; }
        public string AuthMethod { get; set; }
        public string HttpProxyAuthMethod { get; set; }
        public string HttpProxyDomain { get; set; }
        public string HttpProxyHostname { get; set; }
        public int HttpProxyPort { get; set; }
        public string HttpProxyUsername { get; set; }
        public string HttpProxyPassword { get; set; }

        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";
        /// <summary>The IMAP traffic of the session: none, since no connection is ever opened.</summary>
        public string SessionLog { get; private set; } = "";
        /// <summary>No connection is ever opened while the component is not unlocked.</summary>
        public bool ConnectedToHost => false;

        public bool Connect(string hostname) => Refuse(nameof(Connect), false);

        public bool Login(string login, string passwordOrToken) => Refuse(nameof(Login), false);

        public bool SelectMailbox(string mailbox) => Refuse(nameof(SelectMailbox), false);

        public MessageSet Search(string criteria, bool bUid) => Refuse<MessageSet>(nameof(Search), null);

        public Email FetchSingle(uint msgId, bool bUid) => Refuse<Email>(nameof(FetchSingle), null);

        public Email FetchSingleHeader(uint msgId, bool bUid) => Refuse<Email>(nameof(FetchSingleHeader), null);

        public bool Disconnect()
        {
            LastMethodSuccess = true;
            LastErrorText = "";
            return true;
        }

        private T Refuse<T>(string method, T result)
        {
            LastMethodSuccess = false;
            LastErrorText = Licence.Refusal(method);
            return result;
        }
    }

    /// <summary>A set of message sequence numbers or UIDs, in the order they were put in.</summary>
    public class MessageSet
    {
        private readonly List<uint> _ids = new List<uint>();

        public int Count => _ids.Count;

        public uint GetId(int index) => _ids[index];
    }
}
