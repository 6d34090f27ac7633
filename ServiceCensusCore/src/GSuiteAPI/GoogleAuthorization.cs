using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Auth.OAuth2.Mvc;

namespace GSuiteAPI
{
    /// <summary>
    /// The authorization of a Google integration (an import rule): Google's authorization code flow for
    /// the rule's application (client ID and secret) and the directory's and Drive's scopes that the
    /// integration uses, its token kept in a GSuiteDataStore (the rule's Configuration).
    /// </summary>
    public class AppFlowMetadata : FlowMetadata
    {
        private static readonly string[] Scopes =
        {
            "https://www.googleapis.com/auth/admin.directory.user.readonly",
            "https://www.googleapis.com/auth/admin.directory.orgunit.readonly",
            "https://www.googleapis.com/auth/admin.directory.customer.readonly",
            "https://www.googleapis.com/auth/admin.directory.domain.readonly",
            "https://www.googleapis.com/auth/admin.directory.device.chromeos",
            "https://www.googleapis.com/auth/drive.file"
        };

        public AppFlowMetadata(int integrationID, string clientId, string clientSecret, string configuration)
        {
            IntegrationID = integrationID;
            Flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = clientId, ClientSecret = clientSecret },
                Scopes = Scopes,
                DataStore = new GSuiteDataStore(integrationID, configuration),
                Prompt = "consent"
            });
        }

        public int IntegrationID { get; }

        public override IAuthorizationCodeFlow Flow { get; }

        /// <summary>
        /// The callback controller's action, on the web API at /connect.
        /// </summary>
        public override string AuthCallback => "/connect/AuthCallback/IndexAsync";

        /// <summary>
        /// The integration's token is one for the integration, whoever asks: its ID.
        /// </summary>
        public override string GetUserId(Controller controller)
        {
            return IntegrationID.ToString();
        }
    }

    /// <summary>
    /// The authorization flows of the Google integrations, one for each, kept while the web API runs.
    /// </summary>
    public static class AuthResources
    {
        public static List<AppFlowMetadata> GoogleAppFlowMetadataList { get; } = new List<AppFlowMetadata>();

        /// <summary>
        /// The integration's flow, made with the application's client ID and secret and its stored
        /// configuration the first time; null when there is none and no client ID is given.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationID, string clientId, string clientSecret, string configuration)
        {
            lock (GoogleAppFlowMetadataList)
            {
                AppFlowMetadata flowData = GoogleAppFlowMetadataList.FirstOrDefault(f => f.IntegrationID == integrationID);
                if (flowData == null && !string.IsNullOrEmpty(clientId))
                {
                    flowData = new AppFlowMetadata(integrationID, clientId, clientSecret, configuration);
                    GoogleAppFlowMetadataList.Add(flowData);
                }
                return flowData;
            }
        }

        public static void ClearFlowData(int integrationID)
        {
            lock (GoogleAppFlowMetadataList)
            {
                GoogleAppFlowMetadataList.RemoveAll(f => f.IntegrationID == integrationID);
            }
        }
    }

    /// <summary>
    /// An integration's authorization by Google: its stored token, or the address of Google's consent
    /// page, which answers at the flow's callback and comes back to the page that asked (the state).
    /// </summary>
    public class VZAuthorizationCodeWebApp : AuthorizationCodeWebApp
    {
        private readonly AppFlowMetadata _flowData;
        private readonly Controller _controller;

        /// <summary>
        /// For the browser of the controller's request, which comes back to the page it asked for.
        /// </summary>
        public VZAuthorizationCodeWebApp(Controller controller, AppFlowMetadata flowData)
            : base(flowData.Flow, new Uri(controller.Request.Url, flowData.AuthCallback).ToString(), controller.Request.Url.ToString())
        {
            _flowData = flowData;
            _controller = controller;
        }

        /// <summary>
        /// Without a browser: an authorization would come back to the page given.
        /// </summary>
        public VZAuthorizationCodeWebApp(Uri pageToAuthorize, AppFlowMetadata flowData)
            : base(flowData.Flow, new Uri(pageToAuthorize, flowData.AuthCallback).ToString(), pageToAuthorize.ToString())
        {
            _flowData = flowData;
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken cancellationToken)
        {
            return AuthorizeAsync(_flowData.GetUserId(_controller), cancellationToken);
        }
    }
}
