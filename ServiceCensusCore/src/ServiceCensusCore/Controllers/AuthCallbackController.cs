using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using GSuiteAPI;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Google's answer to an integration's authorization (AppFlowMetadata.AuthCallback): the integration
    /// whose flow keeps the state sent takes the code to tokens, which its data store keeps, and the
    /// browser goes back to the page that asked for the authorization.
    /// </summary>
    public class AuthCallbackController : Controller
    {
        public async Task<ActionResult> IndexAsync(string code, string state, string error)
        {
            try
            {
                if (string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(state))
                {
                    foreach (AppFlowMetadata flowData in AuthResources.GoogleAppFlowMetadataList.ToList())
                    {
                        string userId = flowData.GetUserId(this);
                        string stateKey = AuthorizationCodeWebApp.StateKey + userId;
                        if (await flowData.Flow.DataStore.GetAsync<string>(stateKey) == state)
                        {
                            await flowData.Flow.DataStore.DeleteAsync<string>(stateKey);
                            await flowData.Flow.ExchangeCodeForTokenAsync(userId, code, new Uri(Request.Url, flowData.AuthCallback).ToString(), CancellationToken.None);
                            MqEventLog.LogInformation("Google authorized the integration " + flowData.IntegrationID + ".");
                            return Redirect(state.Substring(0, state.Length - AuthorizationCodeWebApp.StateRandomLength));
                        }
                    }
                }
                MqEventLog.LogWarning("AuthCallback: no authorization was asked with the state " + state + (string.IsNullOrEmpty(error) ? "" : "; Google answered " + error) + ".");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return Redirect("/connect/GSuite/NotEnabled.htm");
        }
    }
}
