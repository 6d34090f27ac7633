/*
 * Handles Microsoft sign-in and OAuth token setup for the web app. It reports whether Azure
 * sign-in is enabled, signs users in and out through the OWIN context, and gets tokens for
 * configuration records. The mail flow takes two requests: Mail sends the browser to the tenant's
 * authorize endpoint with the record id as OAuth state, and the provider returns to Mail_step2.
 * Mail_step2 swaps the code for tokens through ExchangeCodeForToken and stores them with
 * SaveToken. SetupAuthentication instead gets an app-only Graph token with a client secret and
 * stores that. Each action opens its own trusted session from the service logon file, logs
 * failures and falls back to a not-enabled page.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;
using Chilkat;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Util;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using Azure.Identity;
using Azure.Core;
using CyneZo;
namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user unless it is marked AllowAnonymous; GetIdentity,
    /// LogOut and GetUser are the ones that keep this requirement.
    /// </summary>
    [Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";
        public const string USER_NAME_PARAMETER = "UserName";
        /// <summary>
        /// Format template whose {0} is the tenant id; callers append "authorize?" plus query
        /// parameters, or "token", to reach the two endpoints of the code flow, e.g. tenant T gives
        /// .../T/oauth2/v2.0/token.
        /// </summary>
        const string MICROSOFT_LOGIN = "https://login.microsoftonline.com/{0}/oauth2/v2.0/";
        /// <summary>
        /// Passed as the third argument to every OpenTrustedSession call in this controller.
        /// </summary>
        const string API_SECRET = "YOUR_API_SECRET";
        /// <summary>
        /// Posts a form-encoded body to uri and loads the JSON reply into the caller's jsonToken,
        /// so the caller reads the tokens from that object afterwards. Returns true only when the
        /// reply has an access_token member. Any exception is logged and yields false, including
        /// the WebException that GetResponse throws for an HTTP error status.
        /// </summary>
        internal static bool ExchangeCodeForToken(string uri,string body, Chilkat.JsonObject jsonToken)
        {
            bool retval = false;
            try
            {
                MqEventLog.LogInformation("starting :" + uri);
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.Accept = "application/json";
                request.ContentType = "application/x-www-form-urlencoded";
   
                // ContentLength must be set before the request stream is opened; it is the body's
                // character count, which equals its byte count for the all-ASCII URL-encoded body
                // Mail_step2 builds.
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    var sw = new StreamWriter(stream);
                    sw.Write(body);
                    // Closing the writer flushes its buffered text into the request stream before
                    // GetResponse sends the request; without the flush the server would receive a
                    // short body.
                    sw.Close();
                }

                // Blocks until the reply arrives; an HTTP error status throws here and goes to the
                // catch block, so the lines below run only for a success status.
                var response = (HttpWebResponse)request.GetResponse();

                // Logs response code for debugging purposes
                MqEventLog.LogInformation("Mail_step3:request response code:" + response.StatusCode.ToString());

                using (var stream = response.GetResponseStream())
                {
                    var sr = new StreamReader(stream);
                    var content = sr.ReadToEnd();
                    sr.Close();
                    jsonToken.Load(content);
                }
                // A reply with no access_token, such as an error object, loads without throwing
                // but still makes the method return false.
                retval = jsonToken.HasMember("access_token");
             
                MqEventLog.LogInformation("mail_step3:jsonToken received:" + retval);

            }
          
            catch (Exception ex)
            {
                 MqEventLog.LogError(ex);
                retval = false;

            }
            return retval;
        }

        /// <summary>
        /// Runs AzureImporter.SyncAll under a trusted service session and reports through a
        /// StandardResponse that redirects to the root. It is declared async but awaits nothing, so
        /// it runs synchronously and returns an already completed task; exceptions are logged, not
        /// rethrown.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<StandardResponse> Sync()
        {
            StandardResponse responseResult = new StandardResponse() { Result = true, Redirect = "/", Message = "Sync Done" };
            try
            {
                MqEventLog.LogInformation("Synchronizing devices or users for Azure.");
                MqCensusSessionCore cenlogon = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (cenlogon.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, API_SECRET))
                {
                    AzureImporter azImporter = new AzureImporter(cenlogon);
                    bool res=azImporter.SyncAll();

                    if (res is true) {
                        responseResult.Result = false;
                        responseResult.Message = "error on SyncAll";
                    }

                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return responseResult;
        }

        /// <summary>
        /// JSON endpoint over Sync; AllowGet is needed because MVC otherwise refuses to return JSON
        /// to a GET request.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            StandardResponse responseResult = await Sync();
            return Json(responseResult, JsonRequestBehavior.AllowGet);
          
        }
        /// <summary>
        /// Starts from the default logon URL for this request and appends the redirect that
        /// ExternalLogon.SignIn returns for the user name taken from the Name claim. If SignIn
        /// returns false, the browser goes to the default logon URL alone.
        /// </summary>
        public RedirectResult GetIdentity()
        {
            string redirectUrl= "";
            MqEventLog.LogInformation("MSAuthController.GetIdentity, starting");
            try
            
            {
                MqEventLog.LogInformation("Context");

                var context = HttpContext.GetOwinContext();
                MqEventLog.LogInformation("ExternalLogon");

                redirectUrl = ExternalLogon.GetDefaultLogonURL(this.HttpContext.Request);

                // User.Identity is a ClaimsIdentity only under claims-based sign-in; the
                // null-conditional chains leave each value null when the identity or the claim is
                // absent, instead of throwing.
                ClaimsIdentity claimsidentity = User.Identity as ClaimsIdentity;
                ViewBag.Name = claimsidentity?.FindFirst("name")?.Value;
                MqEventLog.LogInformation("After the Claims");

                // Looks up the full Name claim type, which is separate from the short "name" claim
                // read into ViewBag.Name; its value is the user name passed to SignIn.
                MqCenCore.ExternalLogonInfo logininfo = new ExternalLogonInfo() { UserName = claimsidentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value };
                MqEventLog.LogInformation("logininfo:"+ logininfo.UserName);

                ViewBag.Username = logininfo.UserName;
                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName);

                // The nameidentifier claim holds the subject identifier the identity provider
                // gives the user.
                ViewBag.Subject = claimsidentity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                ExternalLogon externalMSLogon = new ExternalLogon(this.Request);
                string redirectUrlMS;
                // On success the returned fragment is appended verbatim to the default logon URL
                // built earlier.
                if (externalMSLogon.SignIn(logininfo, out redirectUrlMS)) {
                    redirectUrl += redirectUrlMS;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return Redirect(redirectUrl);
        }

        /// <summary>
        /// Reads the MSAZURE_ENABLE global setting. Only a value of exactly 1 enables Azure
        /// sign-in; any other value, or an exception while reading, gives false.
        /// </summary>
        [AllowAnonymous]
        public bool IsEnabled()
        {
            bool retval = false;
            try
            {
                int iEnabled =  MqCenUtils.IfNullL(GlobalVariables.Variables[ConfigurationItemManager.Setting.MSAZURE_ENABLE.ToString()]);
                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + iEnabled);
                retval = iEnabled == 1 ? true : false;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retval;
        }

        /// <summary>
        /// Anonymous access lets a signed-out caller get false instead of being challenged by the
        /// class-level Authorize.
        /// </summary>
        [AllowAnonymous]
        public bool IsAuthenticated()
        {
            return Request.IsAuthenticated;
        }

        /// <summary>
        /// Collects every authentication type known to the OWIN pipeline and signs out of all of
        /// them in one call, rather than only the current one.
        /// </summary>
        public void LogOut()
        {
            // cookie
            var cookies = Request.GetOwinContext().Request.Cookies;

            Request.GetOwinContext().Authentication.SignOut(
                HttpContext.GetOwinContext().Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());
        }

        /// <summary>
        /// First step of the mail consent flow for configuration record id. When the record has
        /// both MailClientID and TenantID, the browser goes to the tenant's authorize endpoint and
        /// asks for a code with IMAP and SMTP scopes plus offline_access, which makes the later
        /// token reply include a refresh token. Otherwise it goes to the not-enabled page.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Mail(int id)
        {
            MqEventLog.LogInformation("Starting mail");
            StandardResponse result = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };
            ActionResult res = Redirect(result.Redirect);
            
            try
            {
                MqCensusSessionCore cenlogon = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (cenlogon.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, API_SECRET))
                {
                    
                    // Redirect URIs sit under the public URL's connect path, e.g. a public URL
                    // ending in /app becomes .../app/connect/, while a URL already containing
                    // "connect" is left as is. Mail_step2 repeats this rule and must produce the
                    // same URI, because the token endpoint rejects a redirect_uri that differs
                    // from the one used to authorize.
                    string path = cenlogon.PublicURL();
                    if (!path.Contains("connect"))
                    {
                        if (!path.EndsWith("/"))
                        {
                            path += "/";
                        }
                        path += "connect/";
                    }

                     VNProject project=cenlogon.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    DtsRecord configurationItem = project.Records.GetRecord(id);
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + configurationItem.ID);
                    FieldValueCollection fv = configurationItem.GetMultipleFieldValues(new  DeclaredDtsField [] {ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.TenantID});

                    // Must equal the reply URL registered for the mail client app and the one
                    // Mail_step2 rebuilds for the token request.
                    string redirect_uri = path + "MSAuth/mail_step2/";
                    string clientid = fv.GetValueS(ConfigurationItem.DtsFields.MailClientID);
                    string tenantid = fv.GetValueS(ConfigurationItem.DtsFields.TenantID);
                    MqEventLog.LogInformation("Tennant:" + tenantid + "\n MailClientId:" + clientid);
                    if (!string.IsNullOrEmpty(clientid) && !string.IsNullOrEmpty(tenantid)) {
                        Chilkat.HttpRequest oauthReq = new Chilkat.HttpRequest();
                        oauthReq.AddParam("client_id", clientid);
                    
                        oauthReq.AddParam("redirect_uri", redirect_uri);
                        oauthReq.AddParam("response_type", "code");
                        oauthReq.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All  https://outlook.office.com/SMTP.Send");
                        // The record id travels through the provider as state and comes back on
                        // the callback, which is how Mail_step2 finds the record again.
                        string state = id.ToString();
                        oauthReq.AddParam("state", state);
                        // TenantID is read again from fv and gives the same value as tenantid. For
                        // tenant T and record 42 the URL is
                        // .../T/oauth2/v2.0/authorize?client_id=...&redirect_uri=...&response_type=code&scope=...&state=42.
                        string auth_url = string.Format(MICROSOFT_LOGIN, fv.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "authorize?" + oauthReq.GetUrlEncodedParams();

                        MqEventLog.LogInformation("using auth_url:" + auth_url);
                        res = Redirect(auth_url);
                    }
                    else
                    {
                        MqEventLog.LogError("Mail Setup can't continue since Tennant or MailClient id are empty");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return res;
        }

        /// <summary>
        /// Callback for the authorize redirect; the provider returns code and state in the query
        /// string. With a code present it rebuilds the same redirect URI, exchanges the code and
        /// MailSecret at the tenant's token endpoint and saves the tokens. A failed exchange keeps
        /// the not-enabled redirect.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        public ActionResult Mail_step2()
        {
            MqEventLog.LogInformation("Starting mail2");
            StandardResponse result = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };
            ActionResult res = Redirect(result.Redirect);

            try
            {
                int id = 0;
                string strid = "";
                if (!string.IsNullOrEmpty(Request["state"]))
                {
                    strid = Request["state"];
                    // TryParse sets id to 0 on failure, so "42" gives 42 but "abc" gives 0, and
                    // the check below then skips all work.
                    int.TryParse(strid, out id);
                    MqEventLog.LogInformation("State:" + strid + " id:" + id);
                }
                if (id > 0)
                {

                    MqCensusSessionCore cenlogon = new MqCensusSessionCore();
                    VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (cenlogon.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, API_SECRET))
                    {
                        string path = cenlogon.PublicURL();
                        if (!path.Contains("connect"))
                        {
                            if (!path.EndsWith("/"))
                            {
                                path += "/";
                            }
                            path += "connect/";
                        }
                        VNProject project = cenlogon.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                        DtsRecord configurationItem = project.Records.GetRecord(id);
                        MqEventLog.LogInformation("I got the ConfigurationItem:" + configurationItem.ID);
                        FieldValueCollection fv = configurationItem.GetMultipleFieldValues(new DeclaredDtsField [] { ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.MailSecret, ConfigurationItem.DtsFields.TenantID });
                        Chilkat.JsonObject jsonToken = new Chilkat.JsonObject();
                        if (!string.IsNullOrEmpty(Request.Params["code"])){
                            string code = Request["code"];
                            string redirect_uri = path + "MSAuth/mail_step2/";
                            string body = "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline";
                            // Every value is URL-encoded because the body is
                            // application/x-www-form-urlencoded; a code or secret holding
                            // characters such as + or & would otherwise be split or misread.
                            string formurlEncodedBody = string.Format(body, WebUtility.UrlEncode(fv.GetValueS(ConfigurationItem.DtsFields.MailClientID)), WebUtility.UrlEncode(fv.GetValueS(ConfigurationItem.DtsFields.MailSecret)), WebUtility.UrlEncode(code), WebUtility.UrlEncode(redirect_uri));
                            string url = string.Format(MICROSOFT_LOGIN,fv.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "token";
                            MqEventLog.LogInformation("mail_step2: Now sending to step3 uri:" + url);
                            if (ExchangeCodeForToken(url,formurlEncodedBody,jsonToken))
                            {
                                MqEventLog.LogInformation("Step3 ok, now starting to save, sending id:" + id);
                                // SaveToken's result replaces the fallback redirect only when the
                                // exchange returned an access token.
                                res = SaveToken(id, jsonToken, project, result);
                            }
                            // After the save attempt, builds an Oauth2 helper for the same record
                            // and asks it to refresh when the record holds a refresh token; the
                            // outcome is only logged and never changes res.
                            MqCenCore.Oauth2 oauthToken = new MqCenCore.Oauth2(configurationItem.ID, cenlogon,true);
                            string rToken = configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken);
                            if (!string.IsNullOrWhiteSpace(rToken))
                            {
                                oauthToken.RefreshToken();

                            }
                                MqEventLog.LogInformation("mail_step2 new token obtained:" + !string.IsNullOrEmpty(oauthToken.AccessToken));
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return res;
        }

        /// <summary>
        /// Identity.Name comes from the OWIN-authenticated user; the class-level Authorize ensures
        /// a signed-in user exists when this runs.
        /// </summary>
        public string GetUser()
        {
            return HttpContext.GetOwinContext().Authentication.User.Identity.Name;
        }

        /// <summary>
        /// Gets an app-only Graph token for record id and stores it in the record's Configuration
        /// field through the AccessToken overload of SaveToken. It proceeds only when ClientID is
        /// non-empty. It is declared async but awaits nothing, so it completes synchronously.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            MqEventLog.LogInformation("Starting SetupAuth");
            StandardResponse result = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };
            ActionResult res = Redirect(result.Redirect);

            try
            {
                MqCensusSessionCore cenlogon = new MqCensusSessionCore();
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (cenlogon.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, API_SECRET))
                {
                    VNProject project = cenlogon.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    DtsRecord configurationItem = project.Records.GetRecord(id);

                    FieldValueCollection fv = configurationItem.GetMultipleFieldValues(new DeclaredDtsField[] { ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.ClientID });

                    string clientid = fv.GetValueS(ConfigurationItem.DtsFields.ClientID) ;
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + configurationItem.ID + " and the ClientID:" + clientid);

                    if ( !string.IsNullOrEmpty(clientid))
                    {
                        if (GetUDIToken(configurationItem, out var token))
                        {
                            // If getting the token fails, res stays the not-enabled redirect.
                            res= SaveToken(id, token, project, result, ConfigurationItem.DtsFields.Configuration);
                        }
                    }
                }
                MqEventLog.LogInformation("SetupAuth Finished");

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return res;
        }
        /// <summary>
        /// Writes the access token, a computed expiry and the refresh token from a token-endpoint
        /// JSON reply into the record returned by ImportRuleCollection.Get(id). On a successful
        /// update it marks the shared contentResult true and redirects to the success page.
        /// Otherwise it redirects to contentResult.Redirect, or returns contentResult as JSON when
        /// Redirect is blank. After an exception it returns null, which MVC renders as an empty
        /// result.
        /// </summary>
        private ActionResult SaveToken(int id, Chilkat.JsonObject token,VNProject project, StandardResponse contentResult)
        {
            DeclaredDtsField fieldNeededToSave = ConfigurationItem.DtsFields.AccessToken;
            ActionResult res=null;
            // Save data in access token field
            try
            {
                
                ImportRule importRule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + fieldNeededToSave.Name);
                double expiresIn;
                // expires_in is in seconds; a missing or unparsable value gives 0 and the expiry
                // stays at now. E.g. "3599" read at 10:00:00 gives 10:59:59 local time.
                double.TryParse(token.StringOf("expires_in"), out expiresIn);
                DateTime expirationDateTime = DateTime.Now;
                if (expiresIn > 0)
                {
                    expirationDateTime = expirationDateTime.AddSeconds(expiresIn);
                }
                DtsRecord dtsRecord = importRule.DtsRecord;
                FieldValueCollection fvc = new FieldValueCollection(project);
                fvc.Add(fieldNeededToSave, token.StringOf("access_token"));
                fvc.Add(ConfigurationItem.DtsFields.ExpirationDate, expirationDateTime);
                // The token reply carries refresh_token when offline_access was granted, as the
                // Mail step requests.
                fvc.Add(ConfigurationItem.DtsFields.RefreshToken, token.StringOf("refresh_token"));

                if (dtsRecord.Update(fvc))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    res = Redirect(contentResult.Redirect);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                    {
                        res = Redirect(contentResult.Redirect);
                    }
                    else
                    {
                        res = Json(contentResult, JsonRequestBehavior.AllowGet);

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return res;
        }
        /// <summary>
        /// Same save-and-respond rules as the JSON overload, but writes the token into the field
        /// the caller chooses and stores ExpiresOn converted to local time. AccessToken carries no
        /// refresh token, so the RefreshToken field is left untouched.
        /// </summary>
        private ActionResult SaveToken(int id, Azure.Core.AccessToken token, VNProject project, StandardResponse contentResult, DeclaredDtsField fieldToSave)
        {
            // Save data in access token field
            try
            {
                ImportRule importRule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + fieldToSave.Name);
                
                DtsRecord dtsRecord = importRule.DtsRecord;
                FieldValueCollection fvc = new FieldValueCollection(project);
                fvc.Add(fieldToSave, token.Token);
                fvc.Add(ConfigurationItem.DtsFields.ExpirationDate, token.ExpiresOn.LocalDateTime);
               
                if (dtsRecord.Update(fvc))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    return Redirect(contentResult.Redirect);
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                    {
                        return Redirect(contentResult.Redirect);
                    }
                    else
                    {
                        return Json(contentResult, JsonRequestBehavior.AllowGet);

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return null;
        }
        /// <summary>
        /// Client-credentials flow against the public Azure cloud: the record's TenantID, ClientID
        /// and SecretKey build a ClientSecretCredential. The .default scope asks Graph for all
        /// application permissions already granted to that client. GetToken blocks on the network
        /// call; any failure is logged and returns false, leaving token at its default value.
        /// </summary>
        private bool GetUDIToken(DtsRecord configurationItem, out Azure.Core.AccessToken token)
        {
            bool retval = false;
            token = default(Azure.Core.AccessToken);
            try
            {

                TokenCredentialOptions options = new TokenCredentialOptions
                {
                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                };
                MqEventLog.LogInformation("Starting the Users,Devices Intune get token");
                string[] Scopes = new[] { "https://graph.microsoft.com/.default" };
                MqEventLog.LogInformation("We are  using  scopes for :" + Scopes[0] +
                    "\ntennant:" + 
                    configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID) +
                    "\nClient:" + configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID)
                );

                ClientSecretCredential clientSecretCredential = new ClientSecretCredential(configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID), configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID), configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey.ID), options);
                var tokenRequestContext = new TokenRequestContext(Scopes);
                token = clientSecretCredential.GetToken(tokenRequestContext);
                retval = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetUDIToken:" + ex);
            }
            return retval;
        }

        /// <summary>
        /// Requests a mail token through a ClientSecretCredential built from the record's TenantID,
        /// MailClientID and MailSecret. The record's Scope field is only logged; the scopes asked
        /// for are the fixed IMAP and SMTP ones. Returns true only when a non-empty token string
        /// comes back, and exceptions are logged and give false with a default token.
        /// </summary>
        private bool GetMailToken(DtsRecord configurationItem, out Azure.Core.AccessToken token)
        {
            bool retval = false;
            token = default(Azure.Core.AccessToken);
            try
            {

                var options = new DeviceCodeCredentialOptions
                {
                    ClientId = configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID),
                    TenantId = configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID)
                };
                MqEventLog.LogInformation("TokenCredentials ok");


                var Scopes = new[] { "https://outlook.office.com/IMAP.AccessAsUser.All", "https://outlook.office.com/SMTP.Send" };
                MqEventLog.LogInformation("We want scopes for mail:" + Scopes.Length + " from:" + configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.Scope.ID));
                ClientSecretCredential mailSecretCredential = new ClientSecretCredential(configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID), configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID.ID), configurationItem.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret.ID));
               
                MqEventLog.LogInformation("Starting Azure Interaction");
                var tokenRequestContext = new TokenRequestContext(Scopes);
                MqEventLog.LogInformation("requestContext ok");
                token=  mailSecretCredential.GetToken(tokenRequestContext);
                MqEventLog.LogInformation("getTokenasync ok");
                if (!string.IsNullOrEmpty(token.Token))
                {
                    retval = true;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retval;
        }
    }
}
