/*
 * Adds a Microsoft Graph bearer token to outgoing HTTP requests using a client id, secret,
 * authority template and tenant id given at construction. On each request,
 * AuthenticateRequestAsync builds a new MSAL public client for the formatted authority and
 * silently acquires a token for the Graph default scope, using the current user's claim as the
 * account hint. GetCredential is a separate route that returns an Azure.Identity client-secret
 * credential for the public Azure cloud.
 */
using MqUtilsNET;
using System;
using System.Globalization;
using System.IdentityModel.Tokens;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Cache;
using Azure.Identity;

namespace RecordImporter.Models
{
    public class AzureAuthenticationProvider : IAuthenticationProvider
    {
        #region variables

        private string _clientId = string.Empty;
        private string _appKey = string.Empty;
        private string _aadInstance = string.Empty;
        private string _tenantID = string.Empty;

        public AzureAuthenticationProvider(string clientId, string appKey, string aadInstance, string tenantID)
        {
            _clientId = clientId;
            _appKey = appKey;
            _aadInstance = aadInstance;
            _tenantID = tenantID;
            // The options are fixed to the public Azure cloud and are shared by every credential
            // that GetCredential creates.
            options = new TokenCredentialOptions
            {
                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
            };
            MqEventLog.LogInformation("AzureAuthenticationProvider AzureAuthenticationProvider was created with Client ID:" + clientId + "\n" +
                                       "AAD Instance:" + aadInstance + "\nTenant ID:" + tenantID, MqEventLog.EventLogLevel.Debug);
        }

        TokenCredentialOptions options;

        /// <summary>
        /// Each call returns a new credential object, and AuthenticateRequestAsync does not use it.
        /// </summary>
        internal ClientSecretCredential GetCredential()
        {
            return new ClientSecretCredential(_tenantID, _clientId, _appKey, options);
        }

        #endregion


        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            try
            {
                MqEventLog.LogInformation("AzureAuthenticationProvider.AuthenticateRequestAsync: client Id=" + _clientId + " aadInstance=" + _aadInstance + " tenantID=" + _tenantID, MqEventLog.EventLogLevel.Debug);

                // If the current principal has no name-identifier claim, the hint passed to
                // AcquireTokenSilent below is an empty string.
                Claim userObjectID = ClaimsPrincipal.Current.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");
                string signedInUserID = string.Empty;

                if (userObjectID != null)
                {
                    signedInUserID = userObjectID.Value;
                }
                // _aadInstance is used as a format string, with the tenant id replacing {0}; a
                // template without {0} leaves the tenant out of the authority.
                string authority = string.Format(CultureInfo.InvariantCulture, _aadInstance, _tenantID);

                // The client is built again on each request, and the authority is validated.
                IPublicClientApplication publicApp = PublicClientApplicationBuilder
                   .Create(_clientId)
                   .WithAuthority(authority, true)
                   .Build();

                #region V2 of ADAL

                AuthenticationContext authContext = new AuthenticationContext();
                authContext.Authorities.Add(authority);

                var graphToken = await publicApp.AcquireTokenSilent(
                                            new[] { "https://graph.microsoft.com/.default" },
                                            signedInUserID
                                        )
                                        .ExecuteAsync();

                request.Headers.Add("Authorization", "Bearer " + graphToken.AccessToken);


                MqEventLog.LogInformation("AcccessToken acquired");

                #endregion
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the request is still sent, but
                // without an Authorization header.
                MqEventLog.LogError("AzureAuthenticationProvider -> AuthenticateRequestAsync: " + ex);
            }
        }
    }
}
