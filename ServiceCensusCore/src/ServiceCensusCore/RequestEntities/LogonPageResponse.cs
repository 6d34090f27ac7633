/*
 * Holds logon-page settings for external sign-in, all as strings, including the enabled flag.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class LogonPageResponse
    {
        public string GoogleClientID { get; set; }
        public string GoogleAPIKey { get; set; }
        public string MSAzureAuthEnabled { get; set; }
    }
}
