// Stand-in for Katana's OpenID Connect sign-in (Microsoft.Owin.Security.OpenIdConnect can't be restored here).
// The sign-in service itself (Entra ID) is not rebuilt: this is a plain stand-in that lets the program's code run.
// It reads the service's metadata ({Authority}/.well-known/openid-configuration) with the served
// Microsoft.IdentityModel.Protocols.OpenIdConnect. When a response goes out as 401 (an [Authorize] refusal, or a
// Challenge()), it redirects to the service's authorize endpoint with client_id, redirect_uri, response_type, scope,
// state (the page to come back to, protected), nonce and response_mode=form_post. When the service posts the answer
// back (a form with id_token or error, and the state sent), it validates the id_token with the served
// System.IdentityModel.Tokens.Jwt: audience = ClientId, issuer = the metadata's issuer while
// TokenValidationParameters.ValidateIssuer is on, and lifetime. The token's signature and nonce are NOT checked:
// a stand-in for the sign-in service, not a secure sign-in. The identity is signed in under the default sign-in
// type (the cookie) and the browser sent back to the page it came from. Errors go to the AuthenticationFailed
// notification; one it does not handle is thrown. Signing out redirects to the service's end-session endpoint
// with PostLogoutRedirectUri. CookieManager is kept as set: the stand-in keeps no cookie of its own.
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthenticationFailedNotification<TMessage, TOptions>
    {
        internal AuthenticationFailedNotification(OwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public OwinContext OwinContext { get; }
        public OwinRequest Request => OwinContext.Request;
        public TOptions Options { get; }
        public TMessage ProtocolMessage { get; internal set; }
        public Exception Exception { get; internal set; }

        internal bool HandledResponse { get; private set; }

        /// <summary>The notification has answered the request: the sign-in stops here.</summary>
        public void HandleResponse()
        {
            HandledResponse = true;
        }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions
    {
        public string ClientId { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
        public string ResponseType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; }
        public SystemWebCookieManager CookieManager { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
    }

    internal class OpenIdConnectAuthenticationMiddleware : AuthenticationMiddleware
    {
        private const string StatePurpose = "Microsoft.Owin.Security.OpenIdConnect.State";

        private readonly OpenIdConnectAuthenticationOptions _options;
        private readonly string _signInAsAuthenticationType;
        private readonly ConfigurationManager<OpenIdConnectConfiguration> _configuration;

        public OpenIdConnectAuthenticationMiddleware(OpenIdConnectAuthenticationOptions options, string signInAsAuthenticationType)
        {
            _options = options;
            _signInAsAuthenticationType = signInAsAuthenticationType;
            _configuration = new ConfigurationManager<OpenIdConnectConfiguration>(
                options.Authority.TrimEnd('/') + "/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever());
        }

        public override string AuthenticationType => "OpenIdConnect";

        public override async Task<bool> InvokeAsync(OwinContext context)
        {
            HttpRequestBase request = context.HttpContext.Request;
            if (request.HttpMethod != "POST" || !(request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                return false;
            var message = new OpenIdConnectMessage(request.Form);
            string returnUrl = ProtectedIdentity.UnprotectText(message.State, StatePurpose);
            if ((message.IdToken == null && message.Error == null) || returnUrl == null)
                return false;  // not the answer to a sign-in that this application started
            try
            {
                if (message.Error != null)
                    throw new OpenIdConnectProtocolException(message.Error + ": " + message.ErrorDescription);
                OpenIdConnectConfiguration configuration = await _configuration.GetConfigurationAsync(CancellationToken.None);
                TokenValidationParameters parameters = (_options.TokenValidationParameters ?? new TokenValidationParameters()).Clone();
                if (string.IsNullOrEmpty(parameters.ValidAudience) && parameters.ValidAudiences == null)
                    parameters.ValidAudience = _options.ClientId;
                if (string.IsNullOrEmpty(parameters.ValidIssuer) && parameters.ValidIssuers == null)
                    parameters.ValidIssuer = configuration.Issuer;
                parameters.AuthenticationType = _signInAsAuthenticationType;
                parameters.SignatureValidator = (token, _) => new JwtSecurityToken(token);
                ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(message.IdToken, parameters, out _);
                context.Authentication.SignIn((ClaimsIdentity)principal.Identity);
                context.Response.Redirect(returnUrl);
                return true;
            }
            catch (Exception e)
            {
                var notification = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(context, _options)
                {
                    ProtocolMessage = message,
                    Exception = e,
                };
                if (_options.Notifications?.AuthenticationFailed != null)
                    await _options.Notifications.AuthenticationFailed(notification);
                if (notification.HandledResponse)
                    return true;
                throw;
            }
        }

        public override async Task ApplyResponseAsync(OwinContext context)
        {
            if (context.Authentication.IsSignedOut(AuthenticationType))
            {
                OpenIdConnectConfiguration configuration = await _configuration.GetConfigurationAsync(CancellationToken.None);
                if (!string.IsNullOrEmpty(configuration.EndSessionEndpoint))
                {
                    context.Response.Redirect(new OpenIdConnectMessage
                    {
                        IssuerAddress = configuration.EndSessionEndpoint,
                        PostLogoutRedirectUri = _options.PostLogoutRedirectUri,
                    }.CreateLogoutRequestUrl());
                }
            }
            else if (context.Authentication.IsChallenged(AuthenticationType))
            {
                OpenIdConnectConfiguration configuration = await _configuration.GetConfigurationAsync(CancellationToken.None);
                context.Response.Redirect(new OpenIdConnectMessage
                {
                    IssuerAddress = configuration.AuthorizationEndpoint,
                    ClientId = _options.ClientId,
                    RedirectUri = _options.RedirectUri,
                    ResponseType = _options.ResponseType,
                    ResponseMode = OpenIdConnectResponseMode.FormPost,
                    Scope = _options.Scope,
                    State = ProtectedIdentity.Protect(context.HttpContext.Request.RawUrl, StatePurpose),
                    Nonce = Guid.NewGuid().ToString("N"),
                }.CreateAuthenticationRequestUrl());
            }
        }
    }
}

namespace Owin
{
    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            return app.Use(new OpenIdConnectAuthenticationMiddleware(options, app.GetDefaultSignInAsAuthenticationType()));
        }
    }
}
