/*
 * Writes to the response the account name of the current Windows identity, translated from its
 * SID. Any translation failure is logged instead of being written to the response.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Security.Principal;

namespace DashEndpoint
{
    public partial class WarmUp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqUtilsNET.MqEventLog.LogError("WarmUp.aspx initiated");

                string sSIDName = WindowsIdentity.GetCurrent().User.Translate(typeof(NTAccount)).Value;
                Response.Write("Dashboard running as " + sSIDName);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }

    }
}
