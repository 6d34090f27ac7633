// Stand-in for Katana's OAuth authorization server and bearer authentication (Microsoft.Owin.Security.OAuth can't
// be restored here). The server answers POST <TokenEndpointPath> for the resource owner password grant
// (grant_type=password, username, password, client_id) through the application's OAuthAuthorizationServerProvider:
// the provider validates the client, then grants the user's credentials with an identity. The answer is JSON
// {access_token, token_type "bearer", expires_in}; the access token is that identity and its expiry, protected with
// the machine's data protection. Bearer authentication reads "Authorization: Bearer <token>" and makes the
// token's identity the request's user while it has not expired. Errors answer 400 with {error, error_description}.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// The options and the provider contexts drive the token endpoint middleware, which reads the
    /// form, asks the provider to validate the client, then asks it to grant the credentials, and
    /// answers with a protected identity. The bearer middleware later unprotects that token under
    /// the same purpose string.
    /// </summary>
    public class OAuthAuthorizationServerOptions
    {
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();

        /// <summary>The authentication type that a provider gives the identities it grants.</summary>
        public string AuthenticationType { get; set; } = OAuthBearerAuthenticationOptions.Bearer;
    }

    public class OAuthBearerAuthenticationOptions
    {
        internal const string Bearer = "Bearer";
    }

    /// <summary>The application derives its provider from this class; by default no client and no user is accepted.</summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult(0);
        }
    }

    public abstract class OAuthValidatingContext
    {
        protected OAuthValidatingContext(OwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId)
        {
            OwinContext = owinContext;
            Options = options;
            ClientId = clientId;
        }

        public OwinContext OwinContext { get; }
        public OAuthAuthorizationServerOptions Options { get; }
        public string ClientId { get; }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            Error = null;
            ErrorDescription = null;
            return true;
        }

        public void SetError(string error, string errorDescription = null)
        {
            IsValidated = false;
            Error = error;
            ErrorDescription = errorDescription;
        }
    }

    public class OAuthValidateClientAuthenticationContext : OAuthValidatingContext
    {
        internal OAuthValidateClientAuthenticationContext(OwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId)
            : base(owinContext, options, clientId)
        {
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : OAuthValidatingContext
    {
        internal OAuthGrantResourceOwnerCredentialsContext(OwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, string userName, string password)
            : base(owinContext, options, clientId)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Identity = identity;
            return Validated();
        }
    }

    internal class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        public const string AccessTokenPurpose = "Microsoft.Owin.Security.OAuth.AccessToken";

        private readonly OAuthAuthorizationServerOptions _options;

        public OAuthAuthorizationServerMiddleware(OAuthAuthorizationServerOptions options)
        {
            _options = options;
        }

        public override async Task<bool> InvokeAsync(OwinContext context)
        {
            HttpRequestBase request = context.HttpContext.Request;
            string path = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo;
            if (request.HttpMethod != "POST" || !string.Equals(path, _options.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase)
                || (!_options.AllowInsecureHttp && !request.IsSecureConnection))
                return false;

            var client = new OAuthValidateClientAuthenticationContext(context, _options, request.Form["client_id"]);
            await _options.Provider.ValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                WriteJson(context, 400, Error(client.Error ?? "invalid_client", client.ErrorDescription));
                return true;
            }
            // Only the password grant is served, whereas Katana also handles the
            // authorization_code, client_credentials and refresh_token grants at this endpoint
            // through provider methods that this provider class lacks.
            if (request.Form["grant_type"] != "password")
            {
                WriteJson(context, 400, Error("unsupported_grant_type", null));
                return true;
            }
            var grant = new OAuthGrantResourceOwnerCredentialsContext(context, _options, client.ClientId, request.Form["username"], request.Form["password"]);
            await _options.Provider.GrantResourceOwnerCredentials(grant);
            if (!grant.IsValidated || grant.Identity == null)
            {
                WriteJson(context, 400, Error(grant.Error ?? "invalid_grant", grant.ErrorDescription));
                return true;
            }
            WriteJson(context, 200, new Dictionary<string, object>
            {
                ["access_token"] = ProtectedIdentity.Protect(grant.Identity, DateTime.UtcNow + _options.AccessTokenExpireTimeSpan, AccessTokenPurpose),
                ["token_type"] = "bearer",
                ["expires_in"] = (long)_options.AccessTokenExpireTimeSpan.TotalSeconds,
            });
            return true;
        }

        private static Dictionary<string, object> Error(string error, string description)
        {
            var answer = new Dictionary<string, object> { ["error"] = error };
            if (description != null)
                answer["error_description"] = description;
            return answer;
        }

        private static void WriteJson(OwinContext context, int statusCode, Dictionary<string, object> answer)
        {
            HttpResponseBase response = context.HttpContext.Response;
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.Write(new JavaScriptSerializer().Serialize(answer));
        }
    }

    internal class OAuthBearerAuthenticationMiddleware : AuthenticationMiddleware
    {
        public override string AuthenticationType => OAuthBearerAuthenticationOptions.Bearer;

        public override Task<bool> InvokeAsync(OwinContext context)
        {
            string authorization = context.HttpContext.Request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith(AuthenticationType + " ", StringComparison.OrdinalIgnoreCase))
            {
                var identity = ProtectedIdentity.Unprotect(authorization.Substring(AuthenticationType.Length + 1).Trim(), OAuthAuthorizationServerMiddleware.AccessTokenPurpose);
                if (identity != null)
                    context.Authentication.AddUserIdentity(identity);
            }
            return Task.FromResult(false);
        }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(new OAuthAuthorizationServerMiddleware(options));
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            // The options are ignored here, whereas Katana's bearer middleware takes its token
            // format, provider and authentication type from them.
            return app.Use(new OAuthBearerAuthenticationMiddleware());
        }
    }
}
