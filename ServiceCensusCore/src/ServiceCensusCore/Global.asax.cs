using System;
using GSuiteAPI;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// The web API's application (Global.asax): its routes (the controllers' attribute routes, then
    /// {controller}/{action}/{id}), the database schema and the licence database that logons are kept
    /// in, from the session file that the service logon info file names, and the end of each request's
    /// and browser session's program sessions.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            MqEventLog.Source = "ServiceCensusCore";
            RegisterRoutes(RouteTable.Routes);
            StartProgram();
        }

        /// <summary>
        /// Brings the databases up to the schema and sets the licence database (LicConStr) from the
        /// session file that the service logon info file names; then the Google sign-in's client IDs.
        /// </summary>
        public static void StartProgram()
        {
            WebSessionProxy.StartProgram();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            MqCensusSessionCore session = new MqCensusSessionCore();
            if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
            {
                new GSuiteClient(session).ConfigureAuthentication();
                session.CloseSession();
            }
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.MapMvcAttributeRoutes();
            routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Logon", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_EndRequest()
        {
            WebSessionProxy.OnEndRequest(Request);
        }

        protected void Session_End()
        {
            WebSessionProxy.CloseAll(Session);
        }
    }
}
