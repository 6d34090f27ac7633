/*
 * Drives the web API's controllers through MvcCall.Run, which builds a mocked MVC request and
 * hands back the body, status and cookies, and then checks both the answers and the rows left in
 * the databases. Install runs before each test and builds a fresh server from scratch. It writes a
 * session file naming MqDef, MqUsers and Licenses_mdb, runs the application setup, adds three
 * projects and starts the program. Store opens any database on that server. LogOn gets a session
 * token, which later calls pass as the session cookie, so the calls that need a session must come
 * after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using ServiceCensusCore.Controllers;
using Tests;

namespace ServiceCensusCore.Tests
{
    /// <summary>
    /// The web API's controllers as MVC calls them, on a fresh database of the SQL Server stand-in
    /// with a users, an assets and a transactions project, started as the web application starts.
    /// </summary>
    [TestClass()]
    public partial class WebApiTests
    {
        /// <summary>
        /// LogonController's Index only issues a token when s carries this value;
        /// WrongCallerTokenIsRefusedTest shows that any other value gets an empty body and writes
        /// no tblLogon row.
        /// </summary>
        private const string CALLER_TOKEN = "CALLER_ACCESS_TOKEN_PLACEHOLDER";

        /// <summary>
        /// Set by Install before each test method runs; Store builds every connection from it.
        /// </summary>
        private string _server;

        [TestInitialize()]
        public void Install()
        {
            // A new GUID-named folder each time, so no test sees another test's databases.
            _server = TestServer.NewFolder();
            TestServer.WriteLogonInfo(_server, true, true);
            Environment.SetEnvironmentVariable("MQ_LOG_FOLDER", Path.Combine(_server, "logs"));
            new ApplicationSetup().Setup(new SetupParams());
            // The projects go in after the setup and before StartProgram, so the program starts
            // with them in place. Later tests read MqDef for Users (ID 1), MqAssets for the mail
            // queue and MqFines for the fines.
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES " +
                "(1, 'Users', 2, 'MqUsers', 'tblUser'), (2, 'Assets', 1, 'MqAssets', NULL), (3, 'Fines', 18, 'MqFines', NULL)");
            MvcApplication.StartProgram();
        }

        private VNDataStore Store(string database)
        {
            // Every store is of type cenDef, whichever database is named.
            return TestServer.Store(_server, database, VNDataStore.DataStoreType.cenDef);
        }

        private string LogOn(string userName)
        {
            // The body of Index is the new token, which callers pass as the token argument.
            return MvcCall.Run(new LogonController(), "Index", query: "s=" + CALLER_TOKEN + "&UN=" + userName).Body;
        }

        [TestMethod()]
        public void LogOnGivesATokenThatIsValidatedTest()
        {
            string token = LogOn("ann");
            Assert.AreEqual(32, token.Length);
            Assert.AreEqual("ann", Store("Licenses_mdb").ExecuteScalar("SELECT [tLogonName] FROM [tblLogon] WHERE [tToken] = @p0", token));

            Assert.AreEqual("VNTrue", MvcCall.Run(new LogonController(), "ValidateToken", query: "userName=ann", token: token).Body);
            // For a name that is not the token's user, the body is the token itself rather than
            // VNTrue.
            Assert.AreEqual(token, MvcCall.Run(new LogonController(), "ValidateToken", query: "userName=bob", token: token).Body);
            // The tblLogon row's nID serves as the sessionID.
            string id = MqCenUtils.IfNull(Store("Licenses_mdb").ExecuteScalar("SELECT [nID] FROM [tblLogon] WHERE [tToken] = @p0", token));
            Assert.AreEqual("True", MvcCall.Run(new LogonController(), "UpdateSessionStatus", query: "sessionID=" + id, token: token).Body);

            // The same browser logging on again keeps its token, now for the new user.
            Assert.AreEqual(token, MvcCall.Run(new LogonController(), "Index", query: "s=" + CALLER_TOKEN + "&UN=bob", token: token).Body);
            // Only one row exists after the second logon, so that logon reused the first row
            // instead of adding one.
            Assert.AreEqual(1, MqCenUtils.IfNullL(Store("Licenses_mdb").ExecuteScalar("SELECT COUNT(*) FROM [tblLogon]")));
        }

        [TestMethod()]
        public void WrongCallerTokenIsRefusedTest()
        {
            Assert.AreEqual("", MvcCall.Run(new LogonController(), "Index", query: "s=another&UN=ann").Body);
            Assert.AreEqual(0, MqCenUtils.IfNullL(Store("Licenses_mdb").ExecuteScalar("SELECT COUNT(*) FROM [tblLogon]")));
        }

        [TestMethod()]
        public void ExpiredSessionOpensNoProgramSessionTest()
        {
            string token = LogOn("ann");
            // Moves the logon time one minute before the expiry cutoff.
            Store("Licenses_mdb").ExecuteNonQuery("UPDATE [tblLogon] SET [dTimeLoggedIn] = @p0", -1, LogonInfo.GetExpiredTimestamp().AddMinutes(-1));
            Assert.AreEqual("False", MvcCall.Run(new LogonController(), "UpdateSessionStatus", query: "sessionID=1", token: token).Body);
            // With the session expired, the same token no longer gets choices.
            Assert.AreEqual("", MvcCall.Run(new VNChoicesController(), "GetValues", query: "Proj=1&FID=12", token: token).Body);
        }

        [TestMethod()]
        public void ChoiceListIsFilteredByTheQueryStringTest()
        {
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblLocations] ([nID], [nParentID], [tName]) VALUES (1, 10, 'South'), (2, 20, 'North'), (3, 20, 'East')");
            string token = LogOn("ann");

            JArray all = JArray.Parse(MvcCall.Run(new VNChoicesController(), "GetValues", query: "Proj=1&FID=12", token: token).Body);
            // The list comes back sorted by name, not in the inserted order South, North, East.
            CollectionAssert.AreEqual(new[] { "East", "North", "South" }, all.Select(c => (string)c["Name"]).ToArray());
            // nParentID=20 keeps North and East. With TotRows=1 the list is wrapped in an object
            // that holds TotalRows and Choices.
            JObject some = JObject.Parse(MvcCall.Run(new VNChoicesController(), "GetValues", query: "Proj=1&FID=12&nParentID=20&TotRows=1", token: token).Body);
            Assert.AreEqual(2, (int)some["TotalRows"]);
            Assert.AreEqual("East", (string)some["Choices"][0]["Name"]);

            Assert.AreEqual("2", MvcCall.Run(new VNChoicesController(), "GetChoiceID", query: "ProjID=1&FieldID=12&ChoiceName=North", token: token).Body);
            // Without the token cookie the lookup answers with an empty body.
            Assert.AreEqual("", MvcCall.Run(new VNChoicesController(), "GetChoiceID", query: "ProjID=1&FieldID=12&ChoiceName=North").Body);
        }

        [TestMethod()]
        public void CurrencySumInTheCallersCultureTest()
        {
            // 1,234.50 + 0.75 = 1235.25, read in en-US and written with no group separator.
            Assert.AreEqual("1235.25", MvcCall.Run(new VNMathCalcController(), "APlusB_Curr", query: "V1=$1,234.50&V2=$0.75&L=en-US").Body);
            // 3 × 1,50 = 4,50, read and written with the fr-FR decimal comma.
            Assert.AreEqual("4,50", MvcCall.Run(new VNMathCalcController(), "ATimesB_Curr", query: "Q=3&V=1,50 €&L=fr-FR").Body);
            // A value that cannot be parsed gives 0.
            Assert.AreEqual("0", MvcCall.Run(new VNMathCalcController(), "APlusB_Curr", query: "V1=abc&L=en-US").Body);
        }

        [TestMethod()]
        public void AuthorizedFinesAnswerOnlyAnAuthenticatedCallerTest()
        {
            Store("MqFines").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Person], [Amount], [Balance], [Charge_Type]) VALUES (1, 7, 12.5, 12.5, 1), (2, 8, 3, 0, 1)");
            // The default user has an empty GenericIdentity, which is not authenticated, so the
            // call gets 401.
            Assert.AreEqual(401, MvcCall.Run(new InTouchController(), "Get").Status);

            // Giving an authentication type makes the ClaimsIdentity authenticated.
            IPrincipal caller = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "intouch") }, "Bearer"));
            JArray fines = JArray.Parse(MvcCall.Run(new InTouchController(), "Get", user: caller).Body);
            // Only fine 1 is returned; fine 2 has a zero balance.
            Assert.AreEqual(1, fines.Count);
            Assert.AreEqual(12.5m, (decimal)fines[0]["balance"]);

            Assert.AreEqual("True", MvcCall.Run(new InTouchController(), "Update", "POST", json: "{\"chargeUpdates\":[{\"fineId\":1,\"amountPaid\":10,\"reference\":\"R1\"}]}", user: caller).Body);
            // Balance 12.5 − paid 10 = 2.5.
            Assert.AreEqual(2.5m, MqCenUtils.IfNullCurrency(Store("MqFines").ExecuteScalar("SELECT [Balance] FROM [tblDts] WHERE [nID] = 1")));
        }

        [TestMethod()]
        public void SystemQueryShowsTheMailQueuesTest()
        {
            // The subject's angle brackets test that the HTML table escapes cell text.
            Store("MqAssets").ExecuteNonQuery("INSERT INTO [tblMailQueue] ([nID], [tRecipients], [tSubject]) VALUES (1, 'ann@example.org', 'Your laptop <A-5> is ready')");
            string token = LogOn("ann");

            string queues = MvcCall.Run(new VNConfigController(), "RunSystemQuery", query: "queryName=MailQueue&secKey=%3CSYSTEM_QUERY_KEY%3E", token: token).Body;

            StringAssert.Contains(queues, "<hr>Mails to send for Assets<table><tr><th>nID</th>");
            StringAssert.Contains(queues, "<td>ann@example.org</td><td></td><td>Your laptop &lt;A-5&gt; is ready</td>");
            // A wrong secKey gets an empty body.
            Assert.AreEqual("", MvcCall.Run(new VNConfigController(), "RunSystemQuery", query: "queryName=MailQueue&secKey=guess", token: token).Body);
            StringAssert.StartsWith(MvcCall.Run(new VNConfigController(), "RunTask", id: "1", token: token).Body, "Google:\n", "the health checks, run here without the configuration program");
        }

        [TestMethod()]
        public void ExcelFileWithErrorsSetAsideOnlyInASessionTest()
        {
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(_server, "install"));
            string file = Path.Combine(BRAVOVIOInstallationPaths.ConfigurationImportsFolder(), "34", "assets.csv.err");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "Unique ID,Name\n");
            string request = "{\"ExcelFile\":\"assets.csv\",\"ConfigurationID\":34}";

            // Without a token the file stays; the same request with a logged-on session deletes
            // it.
            MvcCall.Run(new ServiceCoreController(), "ExcelCancel", "POST", json: request);
            Assert.IsTrue(File.Exists(file), "no file is set aside without a session");
            MvcCall.Run(new ServiceCoreController(), "ExcelCancel", "POST", json: request, token: LogOn("ann"));
            Assert.IsFalse(File.Exists(file));
        }
    }
}
