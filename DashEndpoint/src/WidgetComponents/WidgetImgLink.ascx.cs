/*
 * Inherits WidgetUserControl, letting DashBoard assign widget values before loading; Page_Load has
 * no body.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MqDashBoard;

namespace DashEndpoint.WidgetComponents
{
    public partial class WidgetImgLink : WidgetUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
