using System;
using System.Security.Claims;
using System.Threading.Tasks;
using CyneZo;
using Microsoft.Owin.Security.OAuth;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// The /token server's checks: any client; a user gets a bearer token for his name and password
    /// when the password is the session token that his log-on (Logon) gave him and that log-on
    /// hasn't expired.
    /// </summary>
    public class AuthorizationProvider : OAuthAuthorizationServerProvider
    {
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();
            return Task.FromResult(0);
        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            VNDataStore licDB = ViewSessionMgr.GetLicenseDataStore();
            LogonInfo logon = licDB == null || string.IsNullOrEmpty(context.Password) ? null : ViewSessionMgr.Get(licDB, context.Password);
            if (logon == null || logon.IsExpired || !string.Equals(logon.LogonName, context.UserName, StringComparison.OrdinalIgnoreCase))
            {
                MqEventLog.LogWarning("No bearer token for " + context.UserName + ": no valid log-on with that session token.");
                context.SetError("invalid_grant", "The user name or the session token is not valid.");
                return Task.FromResult(0);
            }
            ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim(ClaimTypes.Name, logon.LogonName));
            context.Validated(identity);
            return Task.FromResult(0);
        }
    }
}
