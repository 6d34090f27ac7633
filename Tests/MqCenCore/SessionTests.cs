using System.Collections.Generic;
using System.IO;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using Tests;

namespace MqCenCore.Tests
{
    /// <summary>
    /// The start that every program makes: the service logon info file, the set-up, a trusted session,
    /// its settings, projects and records, on a fresh database of the SQL Server stand-in.
    /// </summary>
    [TestClass()]
    public class SessionTests
    {
        private static readonly DeclaredDtsField Title = new DeclaredDtsField(1, "tTitle");
        private static readonly DeclaredDtsField Count = new DeclaredDtsField(2, "nCount");

        private string _server;
        private VNDataStore _def;

        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            TestServer.WriteLogonInfo(_server);
            new ApplicationSetup().Setup(new SetupParams());
            _def = TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef);
        }

        private MqCensusSessionCore Open()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.IsTrue(session.OpenTrustedSession(info.User, info.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            return session;
        }

        [TestMethod()]
        public void TrustedSessionFromLogonInfoFileTest()
        {
            _def.ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase]) VALUES (@p0, @p1, @p2, @p3)", -1,
                1, "Assets", (int)VNProject.ProjTemplate.Assets, "MqAssets");

            MqCensusSessionCore session = Open();

            Assert.AreEqual("Administrator", session.GetUserName());
            Assert.AreEqual("Assets", session.Projects.Get(VNProject.ProjTemplate.Resources).Name);
            Assert.AreEqual("MqAssets", session.OpenProject(1, false).DataStore(VNDataStore.DataStoreType.VNDB).DatabaseName);
            session.CloseSession();
            Assert.IsNull(session.DataStore(VNDataStore.DataStoreType.cenDef));
        }

        [TestMethod()]
        public void SettingReadBackOrItsDefaultTest()
        {
            MqCensusSessionCore session = Open();
            Assert.AreEqual(2, session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.RefreshTime));
            Assert.AreEqual("", session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CompanyEmailFromAddr));

            _def.ExecuteNonQuery("INSERT INTO [tblSettings] ([tName], [tValue]) VALUES (@p0, @p1)", -1, "RefreshTime", "5");
            Assert.AreEqual("5", session.Settings.GetSettingValue(ConfigurationItemManager.Setting.RefreshTime));
        }

        [TestMethod()]
        public void RecordAddedFoundUpdatedAndDeletedTest()
        {
            _def.ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase]) VALUES (@p0, @p1, @p2, @p3)", -1,
                4, "Help desk", (int)VNProject.ProjTemplate.HelpDesk, "MqHelpDesk");
            new ApplicationSetup().Setup(new SetupParams());
            VNDataStore records = TestServer.Store(_server, "MqHelpDesk", VNDataStore.DataStoreType.Records);
            records.ExecuteNonQuery("INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES (@p0, @p1, @p2), (@p3, @p4, @p5)", -1,
                Title.ID, Title.Name, (int)DataType.Text, Count.ID, Count.Name, (int)DataType.Number);
            records.GetTable("tblDts").AddField(Title.Name, DataType.Text, 100, "");
            records.GetTable("tblDts").AddField(Count.Name, DataType.Number, 0, "");
            VNProject project = Open().Projects.Get(VNProject.ProjTemplate.HelpDeskTickets);

            FieldValueCollection values = project.FieldValuesToSave();
            values.Add(Title, "Printer jam");
            values.Add(Count, 1);
            int id = project.Records.Create(values);
            Assert.AreEqual(10000, id);

            SQLStatementBuilder where = new SQLStatementBuilder();
            where.AddEqualCondition(Title.Name, "printer JAM");
            Assert.AreEqual(id, project.Records.GetID(where));
            DtsRecord record = project.Records.GetRecord(id);
            Assert.AreEqual("Printer jam", record.GetFieldValueS(Title));

            Assert.IsTrue(record.UpdateField(Count, 3));
            Assert.AreEqual(3, project.Records.GetRecord(id).GetFieldValueL(Count));
            Assert.AreEqual(10001, project.Records.Create(values));

            List<string> errors = new List<string>();
            Assert.IsTrue(project.Records.Delete(new[] { id }, ref errors));
            Assert.IsNull(project.Records.GetRecord(id));
            Assert.AreEqual(10001, project.Records.GetID(where));
        }

        [TestMethod()]
        public void MissingLogonInfoOrSessionFileOpensNoSessionTest()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile missing = new VNLogonInfoFile(Path.Combine(_server, "none.txt"));
            Assert.IsFalse(session.OpenTrustedSession(missing.User, missing.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));

            File.Delete(Path.Combine(_server, "Session.txt"));
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.AreEqual("Administrator", info.User);
            Assert.IsFalse(session.OpenTrustedSession(info.User, info.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
        }
    }
}
