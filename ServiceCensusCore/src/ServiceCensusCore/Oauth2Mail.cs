/*
 * MVC controller that starts the OAuth2 authorization-code sign-in used for mail sending. The
 * constructor opens a trusted session from the service logon file and picks the mail services
 * project. Phase1 reads one configuration record's client id, tenant, source type, scope and
 * authorization endpoint, builds the provider's authorization URL, returns a redirect to it and
 * keeps that result in _ret. Phase2 returns whatever Phase1 stored on the same controller
 * instance.
 */
using Chilkat;
using System;
using MqCenCore;
using System.Web;
using System.Web.Mvc;
using MqUtilsNET;
using CyneZo;

namespace ServiceCensusCore
{
	public class Oauth2Mail : Controller
	{
		private MqCenCore.MqCensusSessionCore _session;
        private VNProject _project;
        private string PublicURL;
		private ActionResult _ret;
		public Oauth2Mail()
		{
			_session = new MqCenCore.MqCensusSessionCore();
			var logonInfoFilePath = VNLogonInfoFile.GetServiceLogonInfoFile();
			VNLogonInfoFile logonInfo = new VNLogonInfoFile(logonInfoFilePath);
			// If the trusted session does not open, _project and PublicURL stay null.
			if (_session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<TRUSTED_SESSION_KEY>"))
			{
				_project = _session.Projects.Get(VNProject.ProjTemplate.MailServices);
				if (PublicURL == null)
					PublicURL = _session.PublicURL();
			}
		}

		[HttpGet]
		public ActionResult Phase1(int id, ActionResult ret)
		{
			// _ret keeps the first caller-supplied result. The ret parameter is returned unchanged
			// when no client id is configured or an exception is caught.
			if (_ret == null)
				_ret = ret;

			try
			{
				DtsRecord rec = _project.Records.GetRecord(id);
				FieldValueCollection fvc = rec.GetMultipleFieldValues(
															  MqCenCore.ConfigurationItem.DtsFields.MailClientID,
															  MqCenCore.ConfigurationItem.DtsFields.TenantID,
                                                              MqCenCore.ConfigurationItem.DtsFields.SourceType,
                                                              MqCenCore.ConfigurationItem.DtsFields.Scope,
                                                              MqCenCore.ConfigurationItem.DtsFields.AuthEndPoint,
                                                              MqCenCore.ConfigurationItem.DtsFields.TokenEnd
															  );

                bool bIsSSO = false;
                int source = fvc.GetValueL(MqCenCore.ConfigurationItem.DtsFields.SourceType);
                // The callback is the public URL plus a provider segment plus /mail_step2/. Azure
                // gives PublicURL + "MSAuth/mail_step2/", and a source that is neither Azure nor
                // GSuite gets PublicURL + "/mail_step2/" with an empty endpoint.
                string redirectUrl = PublicURL;
                string tenant = "";
                string scope = fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.Scope);
				string clientID = fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.MailClientID);

                string endPoint = "";
                if (source == MqCenCore.ConfigurationItem.ConfigSource.SSO_AZURE) 
                {
                    redirectUrl += "MSAuth";
					tenant = fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.TenantID);
					// The stored Azure endpoint is formatted with the tenant id, then "?" is added
					// so the query string can follow.
					endPoint = string.Format(fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.AuthEndPoint), fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.TenantID)) + "?";
                }
                if (source == MqCenCore.ConfigurationItem.ConfigSource.SSO_GSUITE)
                {
                    redirectUrl += "GSuite";
                    endPoint = fvc.GetValueS(MqCenCore.ConfigurationItem.DtsFields.AuthEndPoint)+"?";
                }
                redirectUrl += "/mail_step2/";

                MqEventLog.LogInformation("Tennant:" + tenant + "\n ClientId:" + clientID);
                if (!string.IsNullOrEmpty(clientID))
                {
                    Chilkat.HttpRequest req = new Chilkat.HttpRequest();
                    req.AddParam("client_id", clientID);
                    req.AddParam("redirect_uri", redirectUrl);
                    req.AddParam("response_type", "code");
                    req.AddParam("scope", scope);//https://graph.microsoft.com/mail.send
                    string vzid = id.ToString();
                    // The record id travels as the OAuth state parameter, which the provider
                    // returns with the authorization code on the redirect.
                    req.AddParam("state", vzid);
                    // The URL-encoded parameters are appended after the "?", so the redirect
                    // target is the endpoint followed by client_id, redirect_uri,
                    // response_type=code, scope and state.
                    endPoint += req.GetUrlEncodedParams();
                    MqEventLog.LogInformation("using auth_url:" + endPoint);

                    ret = new RedirectResult(endPoint);
				    _ret = ret;
                }
            }
			catch (Exception e)
			{
				MqEventLog.LogError(e, MqEventLog.EventLogLevel.MinimumLogging);
			}



			return ret;
		}

		[HttpGet]
		public ActionResult Phase2(int id, ActionResult ret)
		{
			return _ret;
		}

	}
}
