// Stand-in for Katana's System.Web host (Microsoft.Owin.Host.SystemWeb can't be restored here). Its HTTP module
// registers itself when the application starts (PreApplicationStartMethod), finds the application's OWIN start-up
// class, runs its Configuration(IAppBuilder) once, and then runs the middleware registered there for each request:
// as the request comes in (after ASP.NET's own authentication step) and before its response goes out.
// The start-up class is named by the app setting "owin:AppStartup" (a type name) or, without it, by an
// [assembly: OwinStartup(typeof(...))] attribute in one of the application's assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;
using Owin;

[assembly: PreApplicationStartMethod(typeof(PreApplicationStart), nameof(PreApplicationStart.Initialize))]

namespace Microsoft.Owin.Host.SystemWeb
{
    public static class PreApplicationStart
    {
        public static void Initialize()
        {
            HttpApplication.RegisterModule(typeof(OwinHttpModule));
        }
    }

    public sealed class OwinHttpModule : IHttpModule
    {
        private static readonly Lazy<IReadOnlyList<OwinMiddleware>> Pipeline = new Lazy<IReadOnlyList<OwinMiddleware>>(Configure);

        public void Init(HttpApplication application)
        {
            var request = new EventHandlerTaskAsyncHelper((sender, e) => OnRequestAsync((HttpApplication)sender));
            application.AddOnAuthenticateRequestAsync(request.BeginEventHandler, request.EndEventHandler);
            // Mono's ASP.NET doesn't wait for asynchronous EndRequest handlers before it sends the response, so this one
            // waits itself; a request there has no synchronization context that the wait could block.
            application.EndRequest += (sender, e) => OnEndRequestAsync((HttpApplication)sender).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
        }

        private static async Task OnRequestAsync(HttpApplication application)
        {
            var context = new OwinContext(new HttpContextWrapper(application.Context), Pipeline.Value);
            foreach (OwinMiddleware middleware in context.Middleware)
            {
                if (await middleware.InvokeAsync(context))
                {
                    application.CompleteRequest();
                    return;
                }
            }
        }

        private static async Task OnEndRequestAsync(HttpApplication application)
        {
            if (!(application.Context.Items[OwinContext.ItemKey] is OwinContext context))
                return;
            foreach (OwinMiddleware middleware in context.Middleware.Reverse())
                await middleware.ApplyResponseAsync(context);
        }

        private static IReadOnlyList<OwinMiddleware> Configure()
        {
            Type startup = FindStartupType();
            MethodInfo configuration = startup.GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                ?? throw new InvalidOperationException("The OWIN start-up class " + startup.FullName + " has no Configuration(IAppBuilder) method.");
            var app = new AppBuilder();
            configuration.Invoke(configuration.IsStatic ? null : Activator.CreateInstance(startup), new object[] { app });
            return app.Middleware;
        }

        private static Type FindStartupType()
        {
            List<Assembly> assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            string name = WebConfigurationManager.AppSettings["owin:AppStartup"];
            if (!string.IsNullOrEmpty(name))
            {
                return Type.GetType(name)
                    ?? assemblies.Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
                    ?? throw new InvalidOperationException("The OWIN start-up class " + name + " named by the app setting owin:AppStartup was not found.");
            }
            return assemblies.SelectMany(a => a.GetCustomAttributes<OwinStartupAttribute>()).Select(a => a.StartupType).FirstOrDefault()
                ?? throw new InvalidOperationException("No OWIN start-up class: name it with [assembly: OwinStartup(typeof(...))] or the app setting owin:AppStartup.");
        }
    }

    /// <summary>Reads and writes the authentication cookies through ASP.NET's own cookie collections.</summary>
    public class SystemWebCookieManager
    {
        internal string GetRequestCookie(OwinContext context, string name)
        {
            return context.HttpContext.Request.Cookies[name]?.Value;
        }

        internal void AppendResponseCookie(OwinContext context, string name, string value)
        {
            context.HttpContext.Response.Cookies.Set(new HttpCookie(name, value)
            {
                HttpOnly = true,
                Secure = context.HttpContext.Request.IsSecureConnection,
            });
        }

        internal void DeleteCookie(OwinContext context, string name)
        {
            context.HttpContext.Response.Cookies.Set(new HttpCookie(name, "") { Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
        }
    }
}
