using System;
using MqUtilsNET;
using static MqCenCore.ConfigurationItemManager;

namespace MqCenCore
{
    /// <summary>
    /// The SMTP server the program sends its mail through: the settings Host, Port, Username, Password,
    /// LoginDomain, EnableTLC (STARTTLS), EnableSSL, Sender, DisableSMTP and SendCycle. A Microsoft or
    /// Google server takes an OAuth2 token instead of the password: the token of configuration item 5
    /// (Microsoft) or 15 (Google) of the Oauth2Token items, refreshed when it has expired.
    /// </summary>
    public class SMTPSettings
    {
        public const int MICROSOFT_OAUTH2_ITEM = 5;
        public const int GOOGLE_OAUTH2_ITEM = 15;

        /// <summary>
        /// Why the server refused a mail, as the mail sender names it.
        /// </summary>
        public enum SMTPErrors
        {
            None,
            MailAddressRejected,
            DiskFull
        }

        private MqCensusSessionCore _session;

        public SMTPSettings(MqCensusSessionCore session)
        {
            LoadFromDB(session, true);
        }

        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string LoginDomain { get; set; } = "";
        public bool EnableTLS { get; set; }
        public bool EnableSSL { get; set; }
        public string Sender { get; set; } = "";
        public bool IsDisabled { get; set; }
        public int SendCycle { get; set; }
        /// <summary>The OAuth2 access token, empty when the server takes a password.</summary>
        public string Oauth2 { get; set; } = "";

        /// <summary>
        /// Whether the server only takes an OAuth2 token (Microsoft's and Google's).
        /// </summary>
        public bool NeedsOAuth => IsMicrosoftEmail(Host) || IsGoogleEmail(Host);

        public static bool IsMicrosoftEmail(string host)
        {
            string h = (host ?? "").ToLowerInvariant();
            return h.Contains("office365") || h.Contains("outlook") || h.Contains("microsoft");
        }

        public static bool IsGoogleEmail(string host)
        {
            string h = (host ?? "").ToLowerInvariant();
            return h.Contains("gmail") || h.Contains("google");
        }

        /// <summary>
        /// Reads the settings again; with withOauth2Token, a server that needs OAuth2 gets its token.
        /// </summary>
        public void LoadFromDB(MqCensusSessionCore session, bool withOauth2Token)
        {
            _session = session;
            ConfigurationItemManager settings = session.Settings;
            Host = settings.GetSettingValue(Setting.Host);
            Port = settings.GetSettingValueL(Setting.Port);
            Username = settings.GetSettingValue(Setting.Username);
            Password = settings.GetSettingValue(Setting.Password);
            LoginDomain = settings.GetSettingValue(Setting.LoginDomain);
            EnableTLS = settings.GetSettingValueYN(Setting.EnableTLC) == YesNo.Values.Yes;
            EnableSSL = settings.GetSettingValueYN(Setting.EnableSSL) == YesNo.Values.Yes;
            Sender = settings.GetSettingValue(Setting.Sender);
            IsDisabled = settings.GetSettingValueYN(Setting.DisableSMTP) == YesNo.Values.Yes;
            SendCycle = settings.GetSettingValueL(Setting.SendCycle);
            Oauth2 = "";
            if (withOauth2Token && NeedsOAuth)
            {
                Oauth2 = new Oauth2(IsMicrosoftEmail(Host) ? MICROSOFT_OAUTH2_ITEM : GOOGLE_OAUTH2_ITEM, session, true).AccessToken;
            }
        }

        public void SaveToDB(Setting setting, string value)
        {
            _session.Settings.SetSettingValue(setting, value);
        }

        public void SaveToDB(Setting setting, int value)
        {
            SaveToDB(setting, value.ToString());
        }
    }
}
