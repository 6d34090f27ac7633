/*
 * Drives the Entra and Intune import end to end over a Graph client mocked with Moq. Each test
 * seeds a fresh database with a rule, the rule's group mapping and its default asset type. It then
 * programs the mock with pages of users, groups or devices, runs the import through Run, and reads
 * back the user and asset records and the rule's totals. Install runs before every test, so each
 * test gets its own session, projects, rule and mock. Staff and the device setups must be called
 * before Run, because Run hands the mock to a connector it builds on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using CyneZo;
using Microsoft.Graph;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Moq;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using Tests;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Res = MqCenCore.Asset.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace RecordImporter.Tests
{
    /// <summary>
    /// The Entra and Intune import of a rule (AzureImporter.RunSelected, which SyncAll runs for each
    /// due rule) over a Graph client that the tests mock, into a fresh database of the SQL Server
    /// stand-in with an assets, a users and a configurations project.
    /// </summary>
    [TestClass()]
    public class AzureImportTests
    {
        /// <summary>
        /// The session on the current test's database; Install replaces it before every test, so no
        /// records pass from one test to the next.
        /// </summary>
        private MqCensusSessionCore _session;
        private VNProject _users, _assets, _config;
        /// <summary>
        /// Tests set up whole request chains on it, such as Groups.Request().Filter(...).GetAsync,
        /// and Moq builds the intermediate request builders as recursive mocks.
        /// </summary>
        private Mock<GraphServiceClient> _graph;
        /// <summary>
        /// _rule is the configuration record ID of the import rule, used both to load the
        /// ImportRule and to check IntegrationSource and the totals; _laptop is the ID of the
        /// asset-type record the rule names as its default.
        /// </summary>
        private int _rule, _laptop;

        /// <summary>
        /// The installation that the first commit's AzureImporterTest opens its session on, as a
        /// service does: a service logon info file (MQ_LOGON_INFO_FILE) naming a fresh database.
        /// </summary>
        [AssemblyInitialize()]
        public static void Installation(TestContext context)
        {
            // Runs once before any test of the assembly and opens a session on a fresh folder that
            // holds only a Configuration project; the session it returns is not kept.
            TestServer.OpenSession(TestServer.NewFolder(), "(3, 'Configuration', 3, 'MqConfig', NULL)");
        }

        [TestInitialize()]
        public void Install()
        {
            // The three projects the importer writes to: Assets, Users with its table tblUser
            // (queried directly in the first test) and Configuration, which holds the rule.
            _session = TestServer.OpenSession(TestServer.NewFolder(), "(1, 'Assets', 1, 'MqAssets', NULL), (2, 'Users', 2, 'MqUsers', 'tblUser'), (3, 'Configuration', 3, 'MqConfig', NULL)");
            _users = _session.Projects.GetUsersProject();
            _assets = _session.Projects.GetResourcesProject();
            _config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
            // An asset-type record that the rule's default values point at, so a test can see
            // whether imported devices took the default.
            _laptop = TestServer.Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            // An enabled computer rule with the credential fields filled; the connector built in
            // Run gets its Graph client from the test, not from these values.
            _rule = TestServer.Add(_config, CI.Name, "Entra", CI.EntityType, (int)ImportRule.ImportEntityType.COMPUTER, CI.SourceType, (int)ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10,
                CI.Enabled, (int)YesNo.Values.Yes, CI.TenantID, "a1b2c3d4-0000-4000-8000-00000000e001", CI.ClientID, "client", CI.SecretKey, "secret");
            VNDataStore rules = _config.DataStore(VNDataStore.DataStoreType.Records);
            // The rule's ID fills @p0. Maps the external group Staff to the internal group
            // Teachers; Staff is also the name that the mocked group lookup answers for.
            rules.ExecuteNonQuery("INSERT INTO [tblImp_MappingGroups] ([nID], [tExternalName], [tInternalName]) VALUES (@p0, 'Staff', 'Teachers')", -1, _rule);
            // A default for the AssetType field, stored as text, which the device import is
            // expected to write on the assets it creates.
            rules.ExecuteNonQuery("INSERT INTO [tblImp_DefaultValues] ([nID], [nFieldID], [tDefaultValue]) VALUES (@p0, @p1, @p2)", -1, _rule, Res.AssetType.ID, _laptop.ToString());
            // Moq passes these to GraphServiceClient's constructor; both are empty mocks.
            _graph = new Mock<GraphServiceClient>(Mock.Of<IAuthenticationProvider>(), Mock.Of<IHttpProvider>());
        }

        /// <summary>
        /// Runs the rule's import of the entities as SyncAll does, its connector's Graph client the mock.
        /// </summary>
        private void Run(params VNProject.ProjTemplate[] entities)
        {
            // Loaded again on every call, so that changes a test makes to the stored rule record,
            // such as AddNewUserDepts, take effect on the next run.
            ImportRule rule = ImportRuleCollection.Get(_rule, _session);
            AzureConnector connector = new AzureConnector(rule);
            // Sets the connector's private Graph client by reflection so that the import's
            // requests reach the mock; if the field is renamed, GetField returns null and this
            // line throws.
            typeof(AzureConnector).GetField("_graphSvcClient", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connector, _graph.Object);
            // RunSelected takes the template numbers of the entities to import; AssetImporter is
            // the part that turns devices into assets.
            new AzureImporter(_session) { Connector = connector, AssetImporter = new AzureAssetImporter(rule) }.RunSelected(entities.Select(e => (int)e).ToList());
        }

        /// <summary>
        /// A page of Graph's answer with the items, and the request of the next page when there is one.
        /// </summary>
        private static TPage Page<TPage, T>(TPage page, IEnumerable<T> items, object next = null) where TPage : ICollectionPage<T>
        {
            // The pages are empty collection pages of the Graph SDK, filled item by item.
            foreach (T item in items)
            {
                page.Add(item);
            }
            // Set by reflection so that one helper fits every page type; null makes the page the
            // last, while a request mock gives the importer one more page when it asks for it.
            page.GetType().GetProperty("NextPageRequest").SetValue(page, next);
            return page;
        }

        private static User Member(string id, string first, string last)
        {
            string mail = first.ToLower() + "." + last.ToLower() + "@example.org";
            return new User { Id = id, GivenName = first, Surname = last, DisplayName = first + " " + last, Mail = mail, UserPrincipalName = mail };
        }

        private DtsRecord AssetWithExternalID(string id)
        {
            // Looks in tblDts by ExternalID, which the importers fill from the Graph item's ID.
            int[] ids = _assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID] = @p0", id);
            // Fails on no match as on several, so a rerun that added a second asset instead of
            // updating the first is caught.
            Assert.AreEqual(1, ids.Length, "assets with the external ID " + id);
            return _assets.Records.GetRecord(ids[0]);
        }

        /// <summary>
        /// The directory's group Staff, which the rule maps, with the members of its first page.
        /// </summary>
        private void Staff(DirectoryObject[] members, IGroupMembersCollectionWithReferencesRequest nextPage = null)
        {
            // The filter string must match the importer's exactly, or the setup doesn't apply to
            // its request.
            _graph.Setup(g => g.Groups.Request().Filter("displayName eq 'Staff'").GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(Page(new GraphServiceGroupsCollectionPage(), new[] { new Group { Id = "g-staff", DisplayName = "Staff" } }));
            // The factory lambda builds a new page on each call, so a second import run reads
            // fresh items rather than a page it has already read.
            _graph.Setup(g => g.Groups["g-staff"].Members.Request().GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(() => Page(new GroupMembersCollectionWithReferencesPage(), members, nextPage));
        }

        [TestMethod()]
        public void ImportsTheUsersOfTheMappedGroupPageByPage()
        {
            // The second page holds only Cat and is reached through the first page's
            // NextPageRequest.
            Mock<IGroupMembersCollectionWithReferencesRequest> secondPage = new Mock<IGroupMembersCollectionWithReferencesRequest>();
            secondPage.Setup(r => r.GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(Page(new GroupMembersCollectionWithReferencesPage(), new DirectoryObject[] { Member("u-cat", "Cat", "Carter") }));
            // The first page mixes two users with a nested group, Labs, which the import must not
            // turn into a user.
            Staff(new DirectoryObject[] { Member("u-ann", "Ann", "Archer"), new Group { Id = "g-sub", DisplayName = "Labs" }, Member("u-ben", "Ben", "Baker") }, secondPage.Object);

            Run(VNProject.ProjTemplate.USER);

            UserAccount ann = _session.UserAccounts.FirstWithExternalID("u-ann", UserAccount.SecurityType.AllTypes);
            Assert.IsNotNull(ann);
            Assert.AreEqual("Ann", ann.DtsRecUser.GetFieldValueS(Usr.First_Name));
            Assert.AreEqual("Archer", ann.DtsRecUser.GetFieldValueS(Usr.Last_Name));
            Assert.AreEqual("ann.archer@example.org", ann.DtsRecUser.GetFieldValueS(Usr.Email_1));
            Assert.AreEqual("ann.archer@example.org", ann.DtsRecUser.GetFieldValueS(Usr.UserName));
            CollectionAssert.Contains(ann.Groups, "Teachers", "the rule's internal group of Staff");
            Assert.AreEqual(_rule, ann.DtsRecUser.GetFieldValueL(Usr.IntegrationSource));
            Assert.IsNotNull(_session.UserAccounts.FirstWithExternalID("u-cat", UserAccount.SecurityType.AllTypes), "the user on the second page");
            // Ann, Ben and Cat from the two pages give three; Labs adds none.
            Assert.AreEqual(3, MqCenUtils.IfNullL(_users.ExecuteScalar("SELECT COUNT(*) FROM [tblUser] WHERE [IntegrationSource] = " + _rule)), "a member group is no user");
            // Total_Added counts the same three users.
            Assert.AreEqual(3, _config.Records.GetRecord(_rule).GetFieldValueL(CI.Total_Added));
        }

        [TestMethod()]
        public void UsersGetTheIDsOfTheirChoicesMadeAsTheConverterMapsThem()
        {
            // Ann carries a job, an office, a department and a phone, each of which the converter
            // turns into a field value or a choice ID.
            User ann = Member("u-ann", "Ann", "Archer");
            ann.JobTitle = "Teacher";
            ann.OfficeLocation = "Main building";
            ann.Department = "Science";
            ann.BusinessPhones = new[] { "555-0100" };
            Staff(new DirectoryObject[] { ann });

            Run(VNProject.ProjTemplate.USER);

            DtsRecord account = _session.UserAccounts.FirstWithExternalID("u-ann", UserAccount.SecurityType.AllTypes).DtsRecUser;
            Assert.AreEqual(_session.Locations.FirstWithAnyKey("Main building").ID, account.GetFieldValueL(Usr.Location), "the location made");
            // Job titles are rows of tblRoles with nType 2; the query gives the ID of the one the
            // import made for Teacher.
            Assert.AreEqual(MqCenUtils.IfNullL(_users.ExecuteScalar("SELECT [nID] FROM [tblRoles] WHERE [nType] = 2 AND [tName] = 'Teacher'")), account.GetFieldValueL(Usr.JobTitle), "the job made");
            // With AddNewUserDepts off, Science has no department choice, so the field stays
            // empty.
            Assert.AreEqual("", account.GetFieldValueS(Usr.Department), "a department is made only when the rule adds new ones");
            Assert.AreEqual("555-0100", account.GetFieldValueS(Usr.Phone_1));

            // Turns AddNewUserDepts on in the stored rule; the rerun updates Ann and now creates
            // Science as a tblRoles row of nType 1.
            _config.Records.GetRecord(_rule).UpdateField(CI.AddNewUserDepts, 1);
            Run(VNProject.ProjTemplate.USER);
            // The record is read anew, because account still holds the values from before the
            // second run.
            Assert.AreEqual(MqCenUtils.IfNullL(_users.ExecuteScalar("SELECT [nID] FROM [tblRoles] WHERE [nType] = 1 AND [tName] = 'Science'")), _users.Records.GetRecord(account.ID).GetFieldValueL(Usr.Department));
        }

        [TestMethod()]
        public void ImportsTheUsersThenIntuneDevicesWithTheirUsersThenUpdatesThem()
        {
            // Ann gets an account so that the laptop's UserId can be matched to her; u-zed is in
            // no mocked group and so has no account.
            Staff(new DirectoryObject[] { Member("u-ann", "Ann", "Archer") });
            ManagedDevice laptop = new ManagedDevice { Id = "md-1", DeviceName = "LAPTOP-ANN", SerialNumber = "SN-1", Manufacturer = "Dell Inc.", Model = "Latitude 5440",
                OperatingSystem = "Windows", OsVersion = "10.0.22631", LastSyncDateTime = new DateTimeOffset(2024, 5, 2, 8, 20, 0, TimeSpan.Zero), UserId = "u-ann", EmailAddress = "ann.archer@example.org" };
            ManagedDevice tablet = new ManagedDevice { Id = "md-2", DeviceName = "TABLET-ZED", SerialNumber = "SN-2", UserId = "u-zed", EmailAddress = "zed@example.org" };
            // The managed devices are requested in pages of 100; the setup must use the same Top
            // value to apply.
            _graph.Setup(g => g.DeviceManagement.ManagedDevices.Request().Top(100).GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(() => Page(new DeviceManagementManagedDevicesCollectionPage(), new[] { laptop, tablet }));

            // Users first, then computers, so that the device import can find Ann's account for
            // Primary_User.
            Run(VNProject.ProjTemplate.USER, VNProject.ProjTemplate.COMPUTER);

            int ann = _session.UserAccounts.FirstWithExternalID("u-ann", UserAccount.SecurityType.AllTypes).ID;
            DtsRecord asset = AssetWithExternalID("md-1");
            Assert.AreEqual("LAPTOP-ANN", asset.GetFieldValueS(Res.Name));
            Assert.AreEqual("SN-1", asset.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual("Latitude 5440", asset.GetFieldValueS(Res.Model));
            Assert.AreEqual("10.0.22631", asset.GetFieldValueS(Res.OSVersion));
            Assert.AreEqual(_laptop, asset.GetFieldValueL(Res.AssetType), "the rule's default asset type");
            // Primary_User holds the account ID as text.
            Assert.AreEqual(ann.ToString(), asset.GetFieldValueS(Res.Primary_User));
            Assert.AreEqual(_rule, asset.GetFieldValueL(Res.IntegrationSource));
            DtsRecord unmatched = AssetWithExternalID("md-2");
            Assert.AreEqual("", unmatched.GetFieldValueS(Res.Primary_User), "a user that matches no account");
            // With no account for the device's user, only the email is kept, in RecentUsers.
            Assert.AreEqual("zed@example.org", unmatched.GetFieldValueS(Res.RecentUsers));
            // Total_Added2 and Total_Processed2 count only the two devices; the user that the same
            // run imported is not in them.
            Assert.AreEqual(2, _config.Records.GetRecord(_rule).GetFieldValueL(CI.Total_Added2), "the devices' totals, without the user's");
            Assert.AreEqual(2, _config.Records.GetRecord(_rule).GetFieldValueL(CI.Total_Processed2));

            // The device object is changed in place, and the setup's lambda returns it in a new
            // page on the next run, so the import must update the same asset;
            // AssetWithExternalID's single match checks that.
            laptop.OsVersion = "10.0.26100";
            Run(VNProject.ProjTemplate.COMPUTER);
            Assert.AreEqual("10.0.26100", AssetWithExternalID("md-1").GetFieldValueS(Res.OSVersion));
        }

        [TestMethod()]
        public void ImportsEntraDevicesPageByPage()
        {
            // DeviceId, not Id, is expected as the external ID and the computer name; model and
            // extensionAttributes sit in AdditionalData, where the SDK keeps properties its type
            // does not declare.
            Device laptop = new Device { Id = "d-1", DeviceId = "dev-1", DisplayName = "LAPTOP-ANN", OperatingSystem = "Windows", OperatingSystemVersion = "10.0.22631",
                ApproximateLastSignInDateTime = new DateTimeOffset(2024, 5, 2, 8, 15, 0, TimeSpan.Zero), OnPremisesLastSyncDateTime = new DateTimeOffset(2024, 5, 1, 6, 0, 0, TimeSpan.Zero),
                PhysicalIds = new[] { "[HWID]:h:6966000000000001" },
                AdditionalData = new Dictionary<string, object> { { "model", "Latitude 5440" }, { "extensionAttributes", JObject.Parse("{\"extensionAttribute1\":\"Science lab\",\"extensionAttribute2\":null}") } } };
            Mock<IGraphServiceDevicesCollectionRequest> secondPage = new Mock<IGraphServiceDevicesCollectionRequest>();
            secondPage.Setup(r => r.GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(Page(new GraphServiceDevicesCollectionPage(), new[] { new Device { Id = "d-2", DeviceId = "dev-2", DisplayName = "DESKTOP-LAB" } }));
            // The first page holds the laptop and points to secondPage, whose desktop has only ID
            // and name.
            _graph.Setup(g => g.Devices.Request().GetAsync(It.IsAny<CancellationToken>()))
                .ReturnsAsync(Page(new GraphServiceDevicesCollectionPage(), new[] { laptop }, secondPage.Object));

            Run(VNProject.ProjTemplate.ENTRA_DEVICE);

            DtsRecord asset = AssetWithExternalID("dev-1");
            Assert.AreEqual("LAPTOP-ANN", asset.GetFieldValueS(Res.Name));
            Assert.AreEqual("dev-1", asset.GetFieldValueS(Res.ComputerName));
            Assert.AreEqual("Windows", asset.GetFieldValueS(Res.OSName));
            Assert.AreEqual("Latitude 5440", asset.GetFieldValueS(Res.Model));
            // Extension attributes and physical IDs are expected in Notes in these exact forms.
            StringAssert.Contains(asset.GetFieldValueS(Res.Notes), "extensionAttribute1: Science lab");
            StringAssert.Contains(asset.GetFieldValueS(Res.Notes), "[0] text:[HWID]:h:6966000000000001");
            // LastActiveTime comes from ApproximateLastSignInDateTime and not
            // OnPremisesLastSyncDateTime; the two differ, so the assertion tells them apart.
            Assert.AreEqual(new DateTime(2024, 5, 2, 8, 15, 0), asset.GetFieldValueD(Res.LastActiveTime));
            Assert.AreEqual("DESKTOP-LAB", AssetWithExternalID("dev-2").GetFieldValueS(Res.Name), "the device on the second page");
        }
    }
}
