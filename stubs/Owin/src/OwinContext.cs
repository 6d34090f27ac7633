// Stand-in for Katana's OWIN context (Microsoft.Owin and Microsoft.Owin.Security can't be restored here): the
// request, response and authentication of one ASP.NET request as the controllers and the middleware see them.
// The context lives in the request's HttpContext.Items, where OwinHttpModule puts it and GetOwinContext() finds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        internal const string ItemKey = "owin.Context";

        internal OwinContext(HttpContextBase httpContext, IReadOnlyList<OwinMiddleware> middleware)
        {
            HttpContext = httpContext;
            Middleware = middleware;
            Request = new OwinRequest(httpContext);
            Response = new OwinResponse(httpContext);
            Authentication = new AuthenticationManager(this);
            httpContext.Items[ItemKey] = this;
        }

        internal HttpContextBase HttpContext { get; }

        internal IReadOnlyList<OwinMiddleware> Middleware { get; }

        public OwinRequest Request { get; }

        public OwinResponse Response { get; }

        public AuthenticationManager Authentication { get; }
    }

    public class OwinRequest
    {
        private readonly HttpContextBase _httpContext;

        internal OwinRequest(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
        }

        public Uri Uri => _httpContext.Request.Url;

        public HttpCookieCollection Cookies => _httpContext.Request.Cookies;
    }

    public class OwinResponse
    {
        private readonly HttpContextBase _httpContext;

        internal OwinResponse(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
        }

        /// <summary>Answers 302 with the location; the request goes on (nothing is ended here).</summary>
        public void Redirect(string location)
        {
            _httpContext.Response.StatusCode = 302;
            _httpContext.Response.RedirectLocation = location;
        }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationDescription
    {
        public string AuthenticationType { get; internal set; }
    }

    /// <summary>The request's user, and the sign-ins, sign-outs and challenges that the authentication middleware
    /// carry out before the response goes out.</summary>
    public class AuthenticationManager
    {
        private readonly OwinContext _context;

        internal AuthenticationManager(OwinContext context)
        {
            _context = context;
        }

        /// <summary>The identity signed in during this request, for the middleware of its authentication type.</summary>
        internal ClaimsIdentity SignInIdentity { get; private set; }

        /// <summary>The types signed out during this request (empty: all); null when none is.</summary>
        internal string[] SignOutTypes { get; private set; }

        /// <summary>The types challenged during this request (empty: all); null when none is.</summary>
        internal string[] ChallengeTypes { get; private set; }

        public ClaimsPrincipal User => _context.HttpContext.User as ClaimsPrincipal;

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return _context.Middleware.OfType<AuthenticationMiddleware>()
                .Select(m => new AuthenticationDescription { AuthenticationType = m.AuthenticationType }).ToList();
        }

        public void SignOut(params string[] authenticationTypes)
        {
            SignOutTypes = authenticationTypes ?? new string[0];
        }

        /// <summary>Answers 401 and asks the named authentication middleware (all, when none is named) to challenge the user.</summary>
        public void Challenge(params string[] authenticationTypes)
        {
            _context.HttpContext.Response.StatusCode = 401;
            ChallengeTypes = authenticationTypes ?? new string[0];
        }

        internal void SignIn(ClaimsIdentity identity)
        {
            SignInIdentity = identity;
        }

        internal bool IsSignedOut(string authenticationType)
        {
            return SignOutTypes != null && (SignOutTypes.Length == 0 || SignOutTypes.Contains(authenticationType, StringComparer.Ordinal));
        }

        internal bool IsChallenged(string authenticationType)
        {
            return _context.HttpContext.Response.StatusCode == 401
                && (ChallengeTypes == null || ChallengeTypes.Length == 0 || ChallengeTypes.Contains(authenticationType, StringComparer.Ordinal));
        }

        /// <summary>Makes the identity the request's user, keeping the authenticated identities it already has.</summary>
        internal void AddUserIdentity(ClaimsIdentity identity)
        {
            var principal = new ClaimsPrincipal(identity);
            if (User != null)
                principal.AddIdentities(User.Identities.Where(i => i.IsAuthenticated));
            _context.HttpContext.User = principal;
            Thread.CurrentPrincipal = principal;
        }
    }

    /// <summary>A middleware that authenticates requests under one authentication type.</summary>
    internal abstract class AuthenticationMiddleware : OwinMiddleware
    {
        public abstract string AuthenticationType { get; }
    }
}

namespace System.Web
{
    public static class OwinHttpContextExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            return context.Items[OwinContext.ItemKey] as OwinContext
                ?? throw new InvalidOperationException("No OWIN context for this request: is Microsoft.Owin.Host.SystemWeb.OwinHttpModule running?");
        }

        public static OwinContext GetOwinContext(this HttpRequestBase request)
        {
            return request.RequestContext.HttpContext.GetOwinContext();
        }
    }
}
