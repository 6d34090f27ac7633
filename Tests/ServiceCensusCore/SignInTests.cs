/*
 * Tests the Microsoft and Google sign-in paths and the Entra user sync of the web API against
 * handlers inside the process. Configurations installs the configuration project with a public URL
 * and opens a trusted session. TokenEndpoint answers the WebRequest-based code exchange of the
 * mailbox flow. Entra answers the HTTP calls made by the Azure identity client and by Graph. The
 * Google test signs its own JWT for a foreign audience and checks that it is refused and logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Core.Pipeline;
using CyneZo;
using Microsoft.Graph;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using Tests;
using ServiceCensusCore.Controllers;
using CI = MqCenCore.ConfigurationItem.DtsFields;

namespace ServiceCensusCore.Tests
{
    /// <summary>
    /// The sign-ins, the mailbox tokens and the Entra sync of the web API, with Entra ID and Graph
    /// answered in memory by the test.
    /// </summary>
    public partial class WebApiTests
    {
        /// <summary>
        /// One tenant ID is shared by the mailbox record, the sync rule and the paths the Entra
        /// handler recognizes.
        /// </summary>
        private const string TENANT = "a1b2c3d4-0000-4000-8000-00000000e001";

        /// <summary>
        /// The configurations project (4) of the installation, with its schema.
        /// </summary>
        private VNProject Configurations()
        {
            // PublicURL is the base that the redirect URI and the success page are built from; the
            // assertions expect them under /connect/.
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES (4, 'Configuration', 3, 'MqConfig', NULL)");
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblSettings] ([tName], [tValue]) VALUES ('PublicURL', 'https://assets.example.org/connect/')");
            // Setup runs after both rows are in place, and then a trusted session opens with the
            // service's logon file.
            new ApplicationSetup().Setup(new SetupParams());
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.IsTrue(session.OpenTrustedSession(info.User, info.CenSessionFile, LogonInfo.TRUSTED_CODE));
            return session.Projects.Get(VNProject.ProjTemplate.Configurations);
        }

        /// <summary>
        /// Entra's token endpoint as the test answers it to the HttpWebRequests sent to
        /// login.microsoftonline.com: Answer, and the body of the last request in Sent. Mono's
        /// HttpWebRequest and HttpWebResponse can't be constructed outside System, so these are made
        /// without their constructors.
        /// </summary>
        private class TokenEndpoint : IWebRequestCreate
        {
            /// <summary>
            /// Static because WebRequest.RegisterPrefix keeps the registered creator, so tests
            /// reach it through shared state: they set Answer before a call and read Sent after it.
            /// </summary>
            public static string Answer = "{}";
            public static string Sent;

            public WebRequest Create(Uri uri)
            {
                // No constructor runs, so the private webHeaders field is filled by reflection to
                // keep header access on the request from meeting a null collection.
                Request request = (Request)FormatterServices.GetUninitializedObject(typeof(Request));
                typeof(HttpWebRequest).GetField("webHeaders", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(request, new WebHeaderCollection());
                return request;
            }

            private class Request : HttpWebRequest
            {
                /// <summary>
                /// Holds what the caller wrote. GetResponse reads it, so GetRequestStream must have
                /// been called first.
                /// </summary>
                private MemoryStream _body;

                private Request() : base(null, new StreamingContext())
                {
                }

                /// <summary>
                /// Plain auto-properties replace the base ones, whose backing state was never set
                /// up.
                /// </summary>
                public override string Method { get; set; }
                public override string ContentType { get; set; }
                public override long ContentLength { get; set; }

                public override Stream GetRequestStream()
                {
                    return _body = new MemoryStream();
                }

                public override WebResponse GetResponse()
                {
                    // MemoryStream.ToArray still works after the writer has closed the stream, so
                    // the form body can be read here.
                    Sent = Encoding.UTF8.GetString(_body.ToArray());
                    return (Response)FormatterServices.GetUninitializedObject(typeof(Response));
                }
            }

            private class Response : HttpWebResponse
            {
                private Response() : base(null, new StreamingContext())
                {
                }

                /// <summary>
                /// Every answer has status 200; an error is carried only in the JSON of Answer.
                /// </summary>
                public override HttpStatusCode StatusCode => HttpStatusCode.OK;

                public override Stream GetResponseStream()
                {
                    return new MemoryStream(Encoding.UTF8.GetBytes(Answer));
                }
            }
        }

        [TestMethod()]
        public void MailboxTokenExchangeIsSavedOnItsRecordTest()
        {
            VNProject config = Configurations();
            int mailbox = TestServer.Add(config, CI.Name, "Help desk mailbox", CI.TenantID, TENANT, CI.MailClientID, "mail-client", CI.MailSecret, "mail-secret");
            // From here on, every WebRequest to the login host is created by TokenEndpoint.
            WebRequest.RegisterPrefix("https://login.microsoftonline.com/", new TokenEndpoint());
            TokenEndpoint.Answer = "{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"mail-access\",\"refresh_token\":\"mail-refresh\"}";

            // state carries the mailbox record's ID, and step 2 uses it to know which record gets
            // the tokens.
            StringAssert.StartsWith(MvcCall.Run(new MSAuthController(), "Mail", id: mailbox.ToString()).Location, "https://login.microsoftonline.com/" + TENANT + "/oauth2/v2.0/authorize?");
            MvcCall call = MvcCall.Run(new MSAuthController(), "Mail_step2", query: "code=the-code&state=" + mailbox);

            Assert.AreEqual("/connect/Success.html", call.Location);
            // The code is exchanged with a redirect URI built from PublicURL, URL-encoded in the
            // form body.
            StringAssert.Contains(TokenEndpoint.Sent, "code=the-code&grant_type=authorization_code&redirect_uri=" + WebUtility.UrlEncode("https://assets.example.org/connect/MSAuth/mail_step2/"));
            DtsRecord record = config.Records.GetRecord(mailbox);
            Assert.AreEqual("mail-access", record.GetFieldValueS(CI.AccessToken));
            Assert.AreEqual("mail-refresh", record.GetFieldValueS(CI.RefreshToken));
            // Worked example: expires_in of 3600 seconds becomes an expiration about 60 minutes
            // ahead, allowing one minute either way.
            Assert.AreEqual(60, (record.GetFieldValueD(CI.ExpirationDate) - DateTime.Now).TotalMinutes, 1);

            TokenEndpoint.Answer = "{\"error\":\"invalid_grant\"}";
            // An error answer from the endpoint redirects to the not-enabled page and writes
            // nothing to the record.
            Assert.AreEqual("/connect/AzureAD/NotEnabled.htm", MvcCall.Run(new MSAuthController(), "Mail_step2", query: "code=old-code&state=" + mailbox).Location);
            Assert.AreEqual("mail-access", config.Records.GetRecord(mailbox).GetFieldValueS(CI.AccessToken), "a refused code leaves the token");
        }

        [TestMethod()]
        public void EntraSignInLogsTheUserOnTest()
        {
            ClaimsPrincipal signedIn = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "ann.archer@example.org") }, "Cookies"));

            MvcCall call = MvcCall.Run(new MSAuthController(), "GetIdentity", user: signedIn);

            Assert.AreEqual("http://localhost/connect/Logon/ValidateToken?userName=ann.archer%40example.org", call.Location);
            // The cookie's token must match a tblLogon row for the same logon name.
            string token = call.Cookies[SecurityToken.COOKIE_NAME].Value;
            Assert.AreEqual("ann.archer@example.org", Store("Licenses_mdb").ExecuteScalar("SELECT [tLogonName] FROM [tblLogon] WHERE [tToken] = @p0", token));
            Assert.AreEqual(401, MvcCall.Run(new MSAuthController(), "GetIdentity").Status, "no sign-in");
        }

        private static string Base64Url(byte[] bytes)
        {
            // Converts to base64url as JWTs use it: padding is dropped, and + and / become - and
            // _.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [TestMethod()]
        public void GoogleLogOnRefusesATokenForAnotherAudienceTest()
        {
            VNProject config = Configurations();
            // The integration setting plus an enabled, syncing GSuite rule with client ID
            // our-client give the Google log-on an audience to check against.
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblSettings] ([tName], [tValue]) VALUES ('GSuiteIntegration', '1')");
            TestServer.Add(config, CI.Name, "Google users", CI.EntityType, (int)ImportRule.ImportEntityType.Users, CI.SourceType, (int)ImportRule.SourceSystemType.GSuite,
                CI.Enabled, (int)YesNo.Values.Yes, CI.SyncUsers, (int)YesNo.Values.Yes, CI.ClientID, "our-client");
            MvcApplication.StartProgram();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The header and claims are well formed and unexpired, and only aud differs from the
            // rule's client ID.
            string signed = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." + Base64Url(Encoding.UTF8.GetBytes(
                "{\"iss\":\"https://accounts.google.com\",\"aud\":\"other-client\",\"sub\":\"1\",\"email\":\"ann@example.org\",\"iat\":" + now + ",\"exp\":" + (now + 3600) + "}"));
            // A fresh 2048-bit RSA key signs header.payload with SHA-256; the log assertion below
            // ties the refusal to the audience.
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                signed += "." + Base64Url(key.SignData(Encoding.ASCII.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256")));
            }

            MvcCall call = MvcCall.Run(new GSuiteController(), "Logon", "POST", query: "credential=" + signed);

            Assert.AreEqual("http://localhost/connect/", call.Location, "back to the log-on page");
            Assert.IsNull(call.Cookies[SecurityToken.COOKIE_NAME]);
            Assert.AreEqual(0, MqCenUtils.IfNullL(Store("Licenses_mdb").ExecuteScalar("SELECT COUNT(*) FROM [tblLogon]")));
            // The refusal reason is read back from the event log file.
            StringAssert.Contains(File.ReadAllText(MqEventLog.LogFile), "JWT contains untrusted 'aud' claim", "refused for its audience");
        }

        /// <summary>
        /// Entra ID and Graph as the test answers them: the token, the group Staff and its members;
        /// anything else (such as the instance discovery) is not found.
        /// </summary>
        private class Entra : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Routing is by path alone: the tenant's token path; the groups list, only when
                // the bearer token is the one this handler issued; and the Staff group's members.
                string path = request.RequestUri.AbsolutePath, answer = null;
                if (path == "/" + TENANT + "/oauth2/v2.0/token")
                    answer = "{\"token_type\":\"Bearer\",\"expires_in\":3599,\"access_token\":\"graph-access\"}";
                else if (path == "/v1.0/groups" && request.Headers.Authorization?.Parameter == "graph-access")
                    answer = "{\"value\":[{\"id\":\"g-staff\",\"displayName\":\"Staff\"}]}";
                else if (path == "/v1.0/groups/g-staff/members")
                    answer = "{\"value\":[{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"u-ann\",\"givenName\":\"Ann\",\"surname\":\"Archer\",\"mail\":\"ann.archer@example.org\",\"userPrincipalName\":\"ann.archer@example.org\"}]}";
                // Unmatched paths get a 404 with an empty JSON object.
                return Task.FromResult(new HttpResponseMessage(answer == null ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = new StringContent(answer ?? "{}", Encoding.UTF8, "application/json") });
            }
        }

        [TestMethod()]
        public void SyncAllImportsTheUsersOfTheDueEntraRulesTest()
        {
            VNProject config = Configurations();
            // The rule carries the tenant, client ID and secret that the token request is made
            // with.
            int rule = TestServer.Add(config, CI.Name, "Entra", CI.EntityType, (int)ImportRule.ImportEntityType.COMPUTER, CI.SourceType, (int)ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10,
                CI.Enabled, (int)YesNo.Values.Yes, CI.TenantID, TENANT, CI.ClientID, "client", CI.SecretKey, "secret", CI.EntitiesToSynchronize, "2");
            // The external group Staff maps to the internal group Teachers for this rule.
            config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblImp_MappingGroups] ([nID], [tExternalName], [tInternalName]) VALUES (@p0, 'Staff', 'Teachers')", -1, rule);
            // The token goes through Azure's default transport and Graph through the stand-in's shared HttpClient.
            HttpPipelineTransport transport = ClientOptions.Default.Transport;
            // Graph's shared HttpClient is private and static. Its handler field is located by
            // type on HttpMessageInvoker so the handler can be swapped.
            HttpClient graph = (HttpClient)typeof(GraphServiceClient).GetNestedType("HttpClientProvider", BindingFlags.NonPublic).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            FieldInfo handler = typeof(HttpMessageInvoker).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).First(f => f.FieldType == typeof(HttpMessageHandler));
            // The original transport and handler are kept so the finally block can restore them.
            // Both are process-wide, and leaving the test handlers in place would affect later
            // tests.
            object graphHandler = handler.GetValue(graph);
            try
            {
                ClientOptions.Default.Transport = new HttpClientTransport(new HttpClient(new Entra()));
                handler.SetValue(graph, new Entra());

                MvcCall call = MvcCall.Run(new MSAuthController(), "SyncAll");

                Assert.AreEqual(true, (bool)JObject.Parse(call.Body)["Result"]);
            }
            finally
            {
                ClientOptions.Default.Transport = transport;
                handler.SetValue(graph, graphHandler);
            }
            // The imported user is found by the Graph id stored as ExternalID, with the surname in
            // Last_Name, and the rule's Total_Added counts that one user.
            Assert.AreEqual("Archer", Store("MqUsers").ExecuteScalar("SELECT [Last_Name] FROM [tblUser] WHERE [ExternalID] = 'u-ann'"));
            Assert.AreEqual(1, config.Records.GetRecord(rule).GetFieldValueL(CI.Total_Added));
        }
    }
}
