using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqDashBoard;
using MqUtilsNET;
using Tests;

namespace DashEndpoint.Tests
{
    /// <summary>
    /// The dashboard's layouts, and Dashboard.asmx's methods as a logged-on user's browser calls them,
    /// on a fresh database of the SQL Server stand-in with a users project, started as the web
    /// application starts.
    /// </summary>
    [TestClass()]
    public class DashBoardTests
    {
        private string _server;

        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            TestServer.WriteLogonInfo(_server, true, true);
            Environment.SetEnvironmentVariable("MQ_LOG_FOLDER", Path.Combine(_server, "logs"));
            new ApplicationSetup().Setup(new SetupParams());
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES (1, 'Users', 2, 'MqUsers', 'tblUser')");
            WebSessionProxy.StartProgram();
        }

        /// <summary>
        /// Mono's System.Web makes a cookie with the configuration of the current request, and keeps
        /// the configuration path of a request that read the application settings, with which a
        /// cookie made later outside a request fails: each request ends with both let go.
        /// </summary>
        [TestCleanup()]
        public void EndRequest()
        {
            HttpContext.Current = null;
            ((IDictionary)typeof(WebConfigurationManager).GetField("configPaths", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        private VNDataStore Store(string database)
        {
            return TestServer.Store(_server, database, VNDataStore.DataStoreType.cenDef);
        }

        /// <summary>
        /// A request of the browser of a user who logged on (with the session token cookie), or of
        /// one who didn't (userName null).
        /// </summary>
        private void Request(string userName)
        {
            // The first cookie is made as MvcCall makes it, keeping the tests' configuration.
            RuntimeHelpers.RunClassConstructor(typeof(ServiceCensusCore.Tests.MvcCall).TypeHandle);
            EndRequest();
            HttpRequest request = new HttpRequest("", "http://127.0.0.1/dashboard/Dashboard.asmx", "");
            if (userName != null)
            {
                LogonInfo logon = new LogonInfo { LogonName = userName };
                Assert.IsTrue(new ViewSessionMgr().Logon(ViewSessionMgr.GetLicenseDataStore(), logon));
                request.Cookies.Add(new HttpCookie(SecurityToken.COOKIE_NAME, logon.Token));
            }
            HttpContext.Current = new HttpContext(request, new HttpResponse(new StringWriter()));
        }

        [TestMethod()]
        public void WidgetsAddedAndRemovedTest()
        {
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblDashBoardWidgets] ([nID], [tTitle], [tPath], [bTemplateWidget], [bOptional], [nQueryID]) VALUES " +
                "(1, 'Library', '~/WidgetComponents/WidgetImgLink.ascx', 0, 0, NULL), (15, 'Users', '~/WidgetComponents/WidgetTotal.ascx', 1, 1, 3), " +
                "(17, 'Locations', '~/WidgetComponents/WidgetPie.ascx', 1, 1, 3), (20, 'Bars', '~/WidgetComponents/WidgetBar.ascx', 1, 1, 3)");
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblDashBoardPreferences] ([tUserName], [tSettings]) VALUES ('ann', 'column1=1&column2=15,17&column3=')");
            Request("ann");

            // 99 is no widget; 20 goes to the column with the fewest widgets.
            new Dashboard().UpdateWidgets("20,99", "17");
            Assert.AreEqual("column1=1&column2=15&column3=20", Store("MqDef").ExecuteScalar("SELECT [tSettings] FROM [tblDashBoardPreferences] WHERE [tUserName] = 'ann'"));
            XElement installed = DashBoardFactory.CreateDashBoardPreferences(DashBoardProvider.Census, WebSessionProxy.Get(HttpContext.Current.Request)).GetInstalledWidgets();
            CollectionAssert.AreEqual(new[] { "1:1:1:false", "2:15:2:true", "3:20:3:true" }, installed.Elements("UserWidget")
                .Select(w => w.Element("Position").Value + ":" + w.Element("ID").Value + ":" + w.Element("Column").Value + ":" + w.Element("TemplateWidget").Value).ToArray());

            new Dashboard().UpdateWidgetLocations("column1=20,1&column2=&column3=15");
            Assert.AreEqual("column1=20,1&column2=&column3=15", Store("MqDef").ExecuteScalar("SELECT [tSettings] FROM [tblDashBoardPreferences] WHERE [tUserName] = 'ann'"));

            // Another user's first change starts from an empty layout of his own.
            Request("bob");
            new Dashboard().UpdateWidgets("15", "");
            Assert.AreEqual("column1=15&column2=&column3=", Store("MqDef").ExecuteScalar("SELECT [tSettings] FROM [tblDashBoardPreferences] WHERE [tUserName] = 'bob'"));
        }

        [TestMethod()]
        public void DataWebMethodsCountAndListTheQueryRecordsTest()
        {
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblLocations] ([nID], [tName]) VALUES (1, 'North'), (2, 'South'), (3, 'East')");
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblSystemCustomQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (3, 1, 'All', NULL), (4, 1, 'Log in', '[Can_Log_In] = 1')");
            Store("MqUsers").ExecuteNonQuery("INSERT INTO [tblUser] ([nID], [Full_Name], [Location], [Can_Log_In]) VALUES " +
                "(1, 'Ann', 1, 1), (2, 'Bob', 1, 0), (3, 'Cy', 2, 1), (4, 'Di', 1, 0), (5, 'Ed', 3, 0)");
            Request("ann");
            Dashboard dashboard = new Dashboard();

            Assert.AreEqual("5", dashboard.GetCount("Census", "Users", 3).Value);
            Assert.AreEqual("2", dashboard.GetCount("Census", "users", 4).Value);

            XElement groups = dashboard.GetCountGroupBy("Census", "Users", 3, 12);
            Assert.AreEqual("Location", groups.Attribute("Field").Value);
            CollectionAssert.AreEqual(new[] { "1:North:3", "3:East:1", "2:South:1" }, groups.Elements("Group").Select(g => g.Element("Value").Value + ":" + g.Element("Name").Value + ":" + g.Element("Count").Value).ToArray());
            CollectionAssert.AreEqual(new[] { "North:3", "Other:2" }, dashboard.GetCountGroupByTop("Census", "Users", 3, 12, 1, true).Elements("Group").Select(g => g.Element("Name").Value + ":" + g.Element("Count").Value).ToArray());
            Assert.AreEqual(2, dashboard.GetCountGroupByTop("Census", "Users", 3, 12, 2, false).Elements("Group").Count());

            XElement percentage = dashboard.GetPercentage("Census", "Users", 3, "Users", 4);
            Assert.AreEqual("5:2:40", percentage.Element("Total").Value + ":" + percentage.Element("Subset").Value + ":" + percentage.Element("Value").Value);

            XElement data = dashboard.GetData("Census", "Users", 4);
            Assert.AreEqual("1", data.Attribute("ProjectID").Value);
            CollectionAssert.AreEqual(new[] { "1:Ann", "3:Cy" }, data.Elements("Record").Select(r => r.Element("nID").Value + ":" + r.Element("Full_Name").Value).ToArray());

            // Errors answer null: an unknown provider, project, query or field, and a request without a logon.
            Assert.IsNull(dashboard.GetCount("Other", "Users", 3));
            Assert.IsNull(dashboard.GetCount("Census", "Assets", 3));
            Assert.IsNull(dashboard.GetData("Census", "Users", 9));
            Assert.IsNull(dashboard.GetCountGroupBy("Census", "Users", 3, 999));
            Request(null);
            Assert.IsNull(new Dashboard().GetCount("Census", "Users", 3));
        }
    }
}
