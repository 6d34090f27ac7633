using MqCenCore;
using MqUtilsNET;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DashEndpoint
{
    public partial class viewredirect : System.Web.UI.Page
    {
        /// <summary>
        /// Without a web session the user goes to /connect. Otherwise the target is built from the
        /// query string. Redirect sends a temporary 302, so browsers do not keep it.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            String sNavUrl = "";
            try
            {
                MqEventLog.LogInformation(String.Format("Page load: {0} ", this.Request.QueryString));
                var wSession = MqCenCore.WebSessionProxy.Get(this.Request);
                
                if (wSession != null)
                {
                    System.Web.HttpRequestBase requestBase = new HttpRequestWrapper(this.Request);
                    MqEventLog.LogInformation(String.Format("Resolving the view url: {0} ", requestBase.QueryString));

                    WebViewURL wurl = new WebViewURL(requestBase, wSession);
                    sNavUrl = wurl.GetBaseURLLink();
                }
                else
                {
                    sNavUrl = "/connect";
                }
                MqEventLog.LogInformation(String.Format("redirecting to: {0} ", sNavUrl));
                Response.Redirect(sNavUrl);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
