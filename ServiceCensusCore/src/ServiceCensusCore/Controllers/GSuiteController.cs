using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;
using CyneZo;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using Fields = MqCenCore.ConfigurationItem.DtsFields;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Google: a user's log-on with a Google ID token, a mail service's authorization, and the users'
    /// sync of the Google integrations.
    /// </summary>
    public class GSuiteController : Controller
    {
        private const string NOT_ENABLED = "/connect/GSuite/NotEnabled.htm";

        /// <summary>
        /// Logs on the user of the Google ID token posted (credential) and sends the browser on, as the
        /// Microsoft sign-in does; a token that is not valid goes back to the log-on page.
        /// </summary>
        public RedirectResult Logon()
        {
            string redirectUrl = ExternalLogon.GetDefaultLogonURL(Request);
            if (new ExternalLogon(Request).SignIn(GSuiteClient.GetLogonInfo(Request), out string url))
            {
                redirectUrl += url;
            }
            return Redirect(redirectUrl);
        }

        /// <summary>
        /// Sends the browser to the authorization of the mail service id (Oauth2Mail).
        /// </summary>
        [HttpGet]
        public ActionResult Mail(int id)
        {
            return new Oauth2Mail().Phase1(id, Redirect(NOT_ENABLED));
        }

        /// <summary>
        /// Google's answer to a mail service's authorization: the code is taken to tokens at the service's
        /// TokenEnd, which are saved on it.
        /// </summary>
        [HttpGet]
        public ActionResult Mail_step2(int state, string code)
        {
            ActionResult result = Redirect(NOT_ENABLED);
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (string.IsNullOrEmpty(code) || !session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
            {
                return result;
            }
            try
            {
                DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.MailServices).Records.GetRecord(state);
                FieldValueCollection service = record.GetMultipleFieldValues(Fields.MailClientID, Fields.MailSecret, Fields.TokenEnd);
                string body = "client_id=" + WebUtility.UrlEncode(service.GetValueS(Fields.MailClientID)) + "&client_secret=" + WebUtility.UrlEncode(service.GetValueS(Fields.MailSecret)) +
                    "&code=" + WebUtility.UrlEncode(code) + "&grant_type=authorization_code&redirect_uri=" + WebUtility.UrlEncode(session.PublicURL() + "GSuite/mail_step2/");
                Chilkat.JsonObject token = new Chilkat.JsonObject();
                if (MSAuthController.ExchangeCodeForToken(service.GetValueS(Fields.TokenEnd), body, token) &&
                    Oauth2.SaveToken(token.StringOf("access_token"), token.StringOf("refresh_token"), record, DateTime.Now.AddSeconds(MqCenUtils.IfNullL(token.StringOf("expires_in")))))
                {
                    result = Redirect("/connect/Success.html");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            session.CloseSession();
            return result;
        }

        /// <summary>
        /// Syncs the users of each enabled Google users' integration, first sending the browser to
        /// Google's authorization of an integration that has no token (it comes back here).
        /// </summary>
        public async Task<ActionResult> SyncWhatever()
        {
            StandardResponse response = new StandardResponse { Result = false, Redirect = NOT_ENABLED, Message = "See event log for more information." };
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
            {
                return Redirect(response.Redirect);
            }
            try
            {
                GSuiteClient client = new GSuiteClient(session);
                List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.GSuite, session);
                foreach (ImportRule rule in rules)
                {
                    response = await client.SessionDispatcher.OpenSession(rule, this);
                    if (!response.Result)
                    {
                        return Redirect(response.Redirect);
                    }
                    client.SyncUsers(rule);
                }
                response.Message = "Synchronized the users of " + rules.Count + " Google integrations.";
            }
            finally
            {
                session.CloseSession();
            }
            return Json(response, JsonRequestBehavior.AllowGet);
        }
    }
}
