using Microsoft.Owin;
using MqCenCore;
using Owin;

[assembly: OwinStartup(typeof(ServiceCensusCore.Startup))]

namespace ServiceCensusCore
{
    /// <summary>
    /// The web API's OWIN start-up: the bearer token server at /token and bearer authentication for
    /// the [Authorize] actions, then Entra sign-in when the settings enable it.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            MSAzureClient client = new MSAzureClient();
            client.SetAuth(app);
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
            {
                client.ConfigureAuthentication(app, session);
                session.CloseSession();
            }
        }
    }
}
