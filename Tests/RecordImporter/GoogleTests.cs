/*
 * Tests the Google Workspace connector and user importer against a DirectoryService whose HTTP
 * traffic is answered in memory by the nested Google factory, which logs every request and answers
 * with JSON from a function the test sets. Install gives each test a fresh database and points
 * MQ_INSTALL_FOLDER into it. Rule stores an enabled Google rule for customer C01 with extra fields
 * and loads it back. Each test builds its answer from the request's path and query, runs a device
 * sync, a pending action, the health check or a user sync, and asserts on both the logged requests
 * and the records written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Http;
using Google.Apis.Services;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Tests;
using static Tests.TestServer;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Res = MqCenCore.Asset.DtsFields;

namespace RecordImporter.Tests
{
    /// <summary>
    /// The Google Workspace integration on a fresh database of the SQL Server stand-in, with Google's
    /// Directory API answered in memory by the test (no network): the devices' import, a device
    /// action, the sync's health check.
    /// </summary>
    [TestClass()]
    public class GoogleTests
    {
        /// <summary>
        /// The path of ChromeOS device requests for customer C01, the rules' TenantID; assertions
        /// on the request log compare against it.
        /// </summary>
        private const string DEVICES = "/admin/directory/v1/customer/C01/devices/chromeos";

        private MqCensusSessionCore _session;
        private VNProject _assets, _config;

        /// <summary>
        /// Google as the test answers it: each request (its method, address and body, kept in
        /// Requests) gets the JSON that Answer gives for it.
        /// </summary>
        private class Google : global::Google.Apis.Http.HttpClientFactory
        {
            /// <summary>
            /// Answers every request with an empty JSON object unless a test sets its own function.
            /// </summary>
            public Func<HttpRequestMessage, string> Answer = r => "{}";
            /// <summary>
            /// Each entry is the method, the unescaped path and query, and the body, joined by
            /// spaces, so a reboot logs as POST followed by the issueCommand path and its JSON
            /// body.
            /// </summary>
            public readonly List<string> Requests = new List<string>();

            /// <summary>
            /// Builds a new service on each read; all of them share this factory and so the same
            /// Answer and Requests.
            /// </summary>
            public DirectoryService Service => new DirectoryService(new BaseClientService.Initializer { HttpClientFactory = this, ApplicationName = "Tests", GZipEnabled = false });

            /// <summary>
            /// Every HTTP client the service makes sends through a Handler, so no request reaches
            /// the network.
            /// </summary>
            protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
            {
                return new Handler(this);
            }

            private class Handler : HttpMessageHandler
            {
                private readonly Google _google;

                public Handler(Google google)
                {
                    _google = google;
                }

                protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                {
                    // The body is read before logging; a request without content logs an empty
                    // body.
                    string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
                    // Unescaping lets tests match query and path values as plain text.
                    _google.Requests.Add(request.Method + " " + Uri.UnescapeDataString(request.RequestUri.PathAndQuery) + " " + body);
                    // Always answers 200 OK with the JSON Answer returns for this request.
                    return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_google.Answer(request), Encoding.UTF8, "application/json") };
                }
            }
        }

        [TestInitialize()]
        public void Install()
        {
            string server = TestServer.NewFolder();
            // Set before the session opens, so it points into this test's fresh folder.
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(server, "install"));
            _session = TestServer.OpenSession(server, "(1, 'Assets', 1, 'MqAssets', NULL), (2, 'Users', 2, 'MqUsers', 'tblUser'), (3, 'Configuration', 3, 'MqConfig', NULL)");
            _assets = _session.Projects.GetResourcesProject();
            _config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
        }

        private ImportRule Rule(params object[] fieldsAndValues)
        {
            // Fields and values alternate; the test's own pairs come after the defaults.
            int id = Add(_config, new object[] { CI.Name, "Google", CI.EntityType, (int)ImportRule.ImportEntityType.Assets, CI.SourceType, (int)ImportRule.SourceSystemType.GSuite,
                CI.Enabled, (int)YesNo.Values.Yes, CI.TenantID, "C01" }.Concat(fieldsAndValues).ToArray());
            return ImportRuleCollection.Get(id, _session);
        }

        private static string Device(string id, string serial, string ou, string status = "ACTIVE")
        {
            // lastSync is the current UTC time in sortable form plus Z, and every device has the
            // same model, version and one recent user.
            return "{\"deviceId\":\"" + id + "\",\"serialNumber\":\"" + serial + "\",\"orgUnitPath\":\"" + ou + "\",\"status\":\"" + status +
                "\",\"model\":\"Acer Chromebook 311\",\"osVersion\":\"120.0\",\"lastSync\":\"" + DateTime.UtcNow.ToString("s") + "Z\",\"recentUsers\":[{\"email\":\"ann@school.org\"}]}";
        }

        [TestMethod()]
        public void SyncDevicesImportsThePageOfDevicesInTheRulesOUsWithTheirOUChoices()
        {
            // Source_Filter_1 gives the rule the OU /Students.
            ImportRule rule = Rule(CI.Source_Filter_1, "/Students");
            Google google = new Google();
            // Answers by request: the org unit list, an empty result for the deprovisioned-status
            // query, and otherwise three devices, two under /Students and one under /Staff.
            google.Answer = r => r.RequestUri.AbsolutePath.EndsWith("/orgunits")
                ? "{\"organizationUnits\":[{\"orgUnitPath\":\"/Students\"},{\"orgUnitPath\":\"/Students/Grade5\"},{\"orgUnitPath\":\"/Staff\"}]}"
                : Uri.UnescapeDataString(r.RequestUri.Query).Contains("status:DEPROVISIONED") ? "{}"
                : "{\"chromeosdevices\":[" + Device("d-1", "SN1", "/Students/Grade5") + "," + Device("d-2", "SN2", "/Students") + "," + Device("d-3", "SN3", "/Staff") + "]}";

            new GoogleConnector(rule, google.Service).SyncDevices(new ImportProcessParameters());

            // The device list must be requested for the rule's OU with the FULL projection; on
            // failure the whole request log is shown.
            Assert.IsTrue(google.Requests.Any(r => r.StartsWith("GET " + DEVICES + "?") && r.Contains("orgUnitPath=Students") && r.Contains("projection=FULL")), string.Join("\n", google.Requests));
            DtsRecord first = _assets.Records.GetRecordWithExternalID("d-1");
            Assert.IsNotNull(first);
            Assert.AreEqual("SN1", first.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual("/Students/Grade5", first.GetFieldValueS(Res.Organizational_Unit));
            // The device JSON has no manufacturer field, so this value has to come from the model
            // text.
            Assert.AreEqual("Acer", first.GetFieldValueS(Res.Manufacturer));
            Assert.AreEqual("ACTIVE", first.GetFieldValueS(Res.Google_Status));
            // The asset type expected for a ChromeOS model that no asset has yet.
            Assert.AreEqual(7180, first.GetFieldValueL(Res.AssetType), "a ChromeOS device of a model no asset has");
            Assert.AreEqual(rule.ID, first.GetFieldValueL(Res.IntegrationSource));
            Assert.AreEqual((int)SourceTypeFieldValues.ChromeOS, first.GetFieldValueL(Res.Source_Type));
            Assert.IsNotNull(_assets.Records.GetRecordWithExternalID("d-2"));
            // d-3 came in the same answer, but lies under /Staff, outside the rule's OU, so no
            // asset is made for it.
            Assert.IsNull(_assets.Records.GetRecordWithExternalID("d-3"), "a device outside the rule's OUs");
            ChoiceTable units = _assets.Fields.GetField(Res.Organizational_Unit).ChoiceValues;
            // Every OU in the org unit list becomes a choice, /Staff included, though its device
            // was skipped.
            CollectionAssert.IsSubsetOf(new[] { "/Students", "/Students/Grade5", "/Staff" }, units.GetAllChoices().Select(c => c.Name).ToList());
            // Only d-1 and d-2 are counted as added.
            Assert.AreEqual(2, _config.Records.GetRecord(rule.ID).GetFieldValueL(CI.Total_Added2));
        }

        [TestMethod()]
        public void PendingActionsOfAnAssetRunInGoogleOrWaitWhenBlocked()
        {
            // With BlockAfter set this way, the test expects wipe_users to be held back while
            // reboot runs.
            ImportRule rule = Rule(CI.BlockAfter, -5);
            int id = Add(_assets, Res.Name, "SN1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.SerialNumber, "SN1", Res.ExternalID, "d-1",
                Res.IntegrationSource, rule.ID, Res.ToDoActions, "reboot;wipe_users");
            Google google = new Google();
            // issueCommand calls get command ID 77; a device search by serial (id:SN1) finds d-1,
            // any other request gets an empty object.
            google.Answer = r => r.RequestUri.AbsolutePath.EndsWith(":issueCommand") ? "{\"commandId\":\"77\"}"
                : Uri.UnescapeDataString(r.RequestUri.Query).Contains("id:SN1") ? "{\"chromeosdevices\":[" + Device("d-1", "SN1", "/Students") + "]}" : "{}";

            new GoogleConnector(rule, google.Service).ActionExecuter.ExecutePendingActionsForAsset(new Asset(_assets.Records.GetRecord(id)));

            // Exactly one POST, the reboot's command; the wipe never reaches Google.
            Assert.AreEqual(1, google.Requests.Count(r => r.StartsWith("POST ")), string.Join("\n", google.Requests));
            StringAssert.Contains(google.Requests.Single(r => r.StartsWith("POST ")), DEVICES + "/d-1:issueCommand {\"commandType\":\"REBOOT\"}");
            DtsRecord asset = _assets.Records.GetRecord(id);
            Assert.AreEqual("wipe_users", asset.GetFieldValueS(Res.ToDoActions), "the reboot done, the potentially damaging wipe blocked");
            StringAssert.Contains(asset.History.GetMostRecentChange(Res.ToDoActions).Notes, "command id:77");
            StringAssert.Contains(asset.GetFieldValueS(Res.ActivityLog), "wipe_users was NOT allowed");
        }

        [TestMethod()]
        public void CheckAssetSyncIsHealthyFlagsAStaleIntegration()
        {
            // LastRun is now, so the rule counts as having run recently.
            ImportRule rule = Rule(CI.LastRun, DateTime.Now);
            foreach (string serial in new[] { "SN1", "SN2" })
            {
                // Two active assets of the rule, both last imported now.
                Add(_assets, Res.SerialNumber, serial, Res.UsageType, (int)Asset.UsageEnum.Asset, Res.IntegrationSource, rule.ID, Res.State, (int)Asset.StateAsInt.ACTIVE,
                    Res.Last_Imported_Date, DateTime.Now);
            }
            string healthy = GoogleConnector.CheckAssetSyncIsHealthy(_session);
            StringAssert.Contains(healthy, "Integration ID: " + rule.ID);
            // A healthy report contains no NOT anywhere.
            Assert.IsFalse(healthy.Contains("NOT"), healthy);

            // The rule now last ran ten days ago, and the next line dates every asset's last
            // import far back.
            _config.Records.GetRecord(rule.ID).UpdateField(CI.LastRun, DateTime.Now.AddDays(-10));
            _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [tblDts] SET [Last_Imported_Date] = @p0", -1, new DateTime(2000, 1, 1));
            string stale = GoogleConnector.CheckAssetSyncIsHealthy(_session);
            // Both the integration and the share of recently imported assets are then reported as
            // NOT OK, the share at 0%.
            StringAssert.Contains(stale, "... NOT OK");
            StringAssert.Contains(stale, "NOT great (0%)");
        }

        [TestMethod()]
        public void SyncedUsersGetTheLocationOfTheirBuilding()
        {
            // Two countries of one name; only the second has Boston > North High.
            VNLocation Usa() { VNLocation usa = new VNLocation(_session) { Name = "USA", Level = VNLocation.LevelEnum.Country }; usa.Add(); return usa; }
            // Made first, and nothing is ever put under it, so a match on the country's name alone
            // would land on the wrong country.
            Usa();
            // Builds Boston and North High under the second USA, so school.ParentID is Boston's
            // ID.
            VNLocation school = _session.Locations.FindMatchOrCreateInLevel("North High", _session.Locations.FindMatchOrCreateInLevel("Boston", Usa(), null, true), null, true);
            // Each user has one desk location with an area and a building ID; u-3's area is the
            // word desk, not a city.
            string User(string id, string area, string building) => "{\"id\":\"" + id + "\",\"primaryEmail\":\"" + id + "@school.org\",\"name\":{\"givenName\":\"Ann\",\"familyName\":\"" + id +
                "\"},\"orgUnitPath\":\"/Staff\",\"locations\":[{\"type\":\"desk\",\"area\":\"" + area + "\",\"buildingId\":\"" + building + "\"}]}";
            Google google = new Google();
            // The /users request returns three /Staff users: a known building in a known area, an
            // unknown building in a known area, and a known building with no real area.
            google.Answer = r => r.RequestUri.AbsolutePath.EndsWith("/users") ? "{\"users\":[" + User("u-1", "Boston", "North High") + "," + User("u-2", "Boston", "Old Mill") + "," + User("u-3", "desk", "North High") + "]}" : "{}";
            VNProject users = _session.Projects.GetUsersProject();
            void AssertLocations(ImportRule rule, string how)
            {
                // Clears every user's location first, so the second rule's run can't pass on
                // values left by the first.
                users.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [tblUser] SET [Location] = NULL", -1);
                new GoogleUserImporter(google.Service, _session, rule).Sync(new ImportProcessParameters());
                Assert.AreEqual(school.ID, users.Records.GetRecordWithExternalID("u-1").GetFieldValueL(UserAccount.DtsFields.Location), how);
                Assert.AreEqual(school.ParentID, users.Records.GetRecordWithExternalID("u-2").GetFieldValueL(UserAccount.DtsFields.Location), how + ", an unknown building: its area");
                Assert.AreEqual(school.ID, users.Records.GetRecordWithExternalID("u-3").GetFieldValueL(UserAccount.DtsFields.Location), how + ", a desk in a building of a city");
            }

            ImportRule UsersRule(string mapping, params object[] fieldsAndValues)
            {
                // A rule mapping the OU /Staff to Employees; mapping appends more SQL, which may
                // use @p0, the rule ID, and @p1, the Location field's ID.
                int id = Rule(fieldsAndValues).ID;
                _config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblImp_MappingGroups] ([nID], [tExternalName], [tInternalName]) VALUES (@p0, '/Staff', 'Employees')" + mapping, -1, id, UserAccount.DtsFields.Location.ID);
                return ImportRuleCollection.Get(id, _session);
            }

            // The first rule gets locations through ImportLocations.
            AssertLocations(UsersRule("", CI.ImportLocations, (int)YesNo.Values.Yes), "ImportLocations");
            // The second gets them through a mapping of the external field Locations to Location,
            // with bCreateChoiceValIfMissing 0, so the existing school must be found rather than
            // made.
            AssertLocations(UsersRule("; INSERT INTO [tblImp_MappingField] ([nMappingID], [nID], [nFieldID], [tExternalFieldName], [bCreateChoiceValIfMissing]) VALUES (1, @p0, @p1, 'Locations', 0)"), "the rule's Location mapping");
        }
    }
}
