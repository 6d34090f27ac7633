using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of one of the projects that hold the program's configuration
    /// (see ConfigurationItemType), with the fields its code reads and writes.
    /// </summary>
    public class ConfigurationItem
    {
        /// <summary>
        /// The kinds of configuration item, each kept in the project of that template.
        /// </summary>
        public enum ConfigurationItemType
        {
            Oauth2Token = VNProject.ProjTemplate.Oauth2Token,
            ConfigurationSetup = VNProject.ProjTemplate.ConfigurationSetup
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(10, "LastRun");
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(11, "Log");
            public static readonly DeclaredDtsField LogLevel = new DeclaredDtsField(13, "LogLevel");
            public static readonly DeclaredDtsField Total_Added = new DeclaredDtsField(14, "Total_Added");
            public static readonly DeclaredDtsField Total_Processed = new DeclaredDtsField(15, "Total_Processed");
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(19, "Total_Processed2");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(22, "TenantID");
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(25, "AccessToken");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(26, "RefreshToken");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(27, "ExpirationDate");
            public static readonly DeclaredDtsField TokenEnd = new DeclaredDtsField(29, "TokenEnd");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(30, "Scope");
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(31, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(32, "MailSecret");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(69, "Domain");
            // An HTTP proxy (item 493 of the Oauth2Token items, with Domain), and the IsLocked mark of a
            // run (ConfigurationSetup).
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(71, "Method");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(72, "HostName");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(73, "Port");
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(74, "Username");
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(75, "Password");
            public static readonly DeclaredDtsField IsLocked = new DeclaredDtsField(76, "IsLocked");
        }
    }
}
