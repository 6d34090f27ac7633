using System;
using System.Web;
using MqCenCore;
using MqUtilsNET;

namespace DashEndpoint
{
    /// <summary>
    /// The dashboard's application (Global.asax): when it starts, the database schema and the licence
    /// database whose logons give the requests their sessions (see WebSessionProxy); when a browser
    /// session ends, the program sessions it kept.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            MqEventLog.Source = "DashEndpoint";
            WebSessionProxy.StartProgram();
        }

        protected void Session_End(object sender, EventArgs e)
        {
            WebSessionProxy.CloseAll(Session);
        }
    }
}
