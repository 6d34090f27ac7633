// Stand-in for Owin's IAppBuilder and Katana's start-up pieces (Owin and Microsoft.Owin can't be restored here).
// The application's OWIN start-up class gets an IAppBuilder in its Configuration(IAppBuilder) and registers
// middleware on it through the Use... extensions; OwinHttpModule (Host.SystemWeb.cs) then runs that middleware
// for each request of the ASP.NET pipeline.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>Settings that the Use... extensions share while the application is configured.</summary>
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware after those already registered.</summary>
        IAppBuilder Use(OwinMiddleware middleware);
    }

    internal class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public List<OwinMiddleware> Middleware { get; } = new List<OwinMiddleware>();

        public IAppBuilder Use(OwinMiddleware middleware)
        {
            Middleware.Add(middleware);
            return this;
        }
    }

    public static class AppBuilderSecurityExtensions
    {
        private const string DefaultSignInAsAuthenticationType = "SecurityDefaultSignInAsAuthenticationType";

        /// <summary>Names the authentication (such as the cookie's) that signs in the identities that external sign-ins give.</summary>
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties[DefaultSignInAsAuthenticationType] = authenticationType;
        }

        internal static string GetDefaultSignInAsAuthenticationType(this IAppBuilder app)
        {
            if (app.Properties.TryGetValue(DefaultSignInAsAuthenticationType, out object value) && value is string type && type.Length > 0)
                return type;
            throw new InvalidOperationException("No default sign-in authentication type is set: call SetDefaultSignInAsAuthenticationType first.");
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>One piece of the OWIN pipeline. It sees each request as it comes in, after ASP.NET's own authentication
    /// step, and again before its response goes out.</summary>
    public abstract class OwinMiddleware
    {
        /// <summary>Runs as the request comes in; true when the middleware has answered the request itself.</summary>
        public abstract Task<bool> InvokeAsync(OwinContext context);

        /// <summary>Runs before the response goes out (sign-in cookies, challenges, sign-out redirects).</summary>
        public virtual Task ApplyResponseAsync(OwinContext context)
        {
            return Task.FromResult(0);
        }
    }

    /// <summary>Names the application's OWIN start-up class, whose Configuration(IAppBuilder) configures the pipeline.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; }
    }

    /// <summary>A path inside the application, such as "/token".</summary>
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
