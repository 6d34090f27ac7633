/*
 * Declares an ASMX web service endpoint with no web methods, so it exposes no operations.
 */
using System.Web;
using System.Web.Services;

namespace DashEndpoint
{
    [WebService(Namespace = "http://vendor.example/webservices/mqcencoreweb/mqcensession/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class MqCenSession : System.Web.Services.WebService
    {
     }
    
}
