/*
 * Closes the web sessions tied to this ASP.NET session on every page load, with no postback check.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DashEndpoint
{
    public partial class KillSession : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            //clear the session, and associated files...
            MqCenCore.WebSessionProxy.CloseAll(this.Session);

        }
    }
}
