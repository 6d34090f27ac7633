// Stand-in for Katana's cookie authentication (Microsoft.Owin.Security.Cookies can't be restored here). An identity
// signed in under the cookie's authentication type (as the OpenID Connect sign-in does) is kept in a protected
// cookie for 14 days; each request that carries the cookie gets that identity as its user; signing out deletes it.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
    }

    public class CookieAuthenticationOptions
    {
        public SystemWebCookieManager CookieManager { get; set; }
    }

    internal class CookieAuthenticationMiddleware : AuthenticationMiddleware
    {
        private const string CookieName = ".AspNet." + CookieAuthenticationDefaults.AuthenticationType;
        private const string Purpose = "Microsoft.Owin.Security.Cookies";
        private static readonly TimeSpan ExpireTimeSpan = TimeSpan.FromDays(14);

        private readonly SystemWebCookieManager _cookieManager;

        public CookieAuthenticationMiddleware(CookieAuthenticationOptions options)
        {
            _cookieManager = options.CookieManager ?? new SystemWebCookieManager();
        }

        public override string AuthenticationType => CookieAuthenticationDefaults.AuthenticationType;

        public override Task<bool> InvokeAsync(OwinContext context)
        {
            var identity = ProtectedIdentity.Unprotect(_cookieManager.GetRequestCookie(context, CookieName), Purpose);
            if (identity != null)
                context.Authentication.AddUserIdentity(identity);
            return Task.FromResult(false);
        }

        /// <summary>
        /// This stub writes the cookie only at sign-in, so its 14-day expiry always counts from
        /// sign-in. Katana's cookie middleware, with sliding expiration on by default, reissues the
        /// cookie once more than half of that time has passed.
        /// </summary>
        public override Task ApplyResponseAsync(OwinContext context)
        {
            var identity = context.Authentication.SignInIdentity;
            if (identity != null && identity.AuthenticationType == AuthenticationType)
                _cookieManager.AppendResponseCookie(context, CookieName, ProtectedIdentity.Protect(identity, DateTime.UtcNow + ExpireTimeSpan, Purpose));
            else if (context.Authentication.IsSignedOut(AuthenticationType))
                _cookieManager.DeleteCookie(context, CookieName);
            return Task.FromResult(0);
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.Use(new CookieAuthenticationMiddleware(options));
        }
    }
}
