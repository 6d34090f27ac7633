/*
 * Runs the task service's pass over a fresh set of projects and checks each step's effect in the
 * stored records. Install opens a session on a catalogue of projects, writes the service logon
 * info and loads the licence database's tables. Each test seeds records with Add, configuration
 * items with Item and import files with Attach, calls ServiceTasksExecuter.ExecuteAll, and reads
 * the results through Get, Logons and ExecStatus. The pass opens its own session from the logon
 * info file, so the tests' session only prepares and inspects data. PassWithWorkingHours runs a
 * pass in a separate application domain, and a static running flag makes an overlapping pass
 * return at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Tests;
using static Tests.TestServer;
using Act = MqCenCore.VNAction.DtsFields;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Res = MqCenCore.Asset.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace RalmeVik.Tests
{
    /// <summary>
    /// The task service's pass (ServiceTasksExecuter.ExecuteAll), as its timer runs it, on a fresh
    /// database of the SQL Server stand-in that the service logon info file names, with the projects
    /// its steps work on and a licence database. The tests' configuration has no working hours.
    /// </summary>
    [TestClass()]
    public class TaskServiceTests
    {
        private string _server;
        private MqCensusSessionCore _session;
        private VNProject _users, _assets, _config, _connectors, _helpDesk, _actions, _software;

        [TestInitialize()]
        public void Install()
        {
            _server = NewFolder();
            _session = OpenSession(_server, "(1, 'Users', 2, 'MqUsers', 'tblUser'), (2, 'Assets', 1, 'MqAssets', NULL), (3, 'Configurations', 3, 'MqConfig', NULL), " +
                "(4, 'Help desk', 4, 'MqHelpDesk', NULL), (5, 'Actions', 5, 'MqActions', NULL), (7, 'Fines', 18, 'MqFines', NULL), " +
                "(8, 'Software', 19, 'MqSoftware', NULL)");
            // The pass reads this file to open its session;
            // PassThatCantOpenItsSessionWritesNothingTest overwrites it to make that fail.
            WriteLogonInfo(_server, true, true);
            // Gives the licence store the tblLogon table that AddLogon and Logons use.
            ApplicationSetup.ApplyScript(Licences, "Licenses.sql");
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(_server, "install"));
            _users = _session.Projects.GetUsersProject();
            _assets = _session.Projects.GetResourcesProject();
            _config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
            _connectors = _session.Projects.Get(VNProject.ProjTemplate.Connectors);
            _helpDesk = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            _actions = _session.Projects.Get(VNProject.ProjTemplate.Action);
            _software = _session.Projects.Get(VNProject.ProjTemplate.SWInventory);
        }

        /// <summary>
        /// Makes the configuration item with that record ID, with the values (field, value, ...).
        /// </summary>
        private static void Item(VNProject project, ConfigurationItem.RecordIDs id, params object[] fieldsAndValues)
        {
            // The row is inserted with the fixed ID first, because Update works on a record that
            // GetRecord fetches by that ID. The arguments come in pairs of field and value. An odd
            // count throws IndexOutOfRangeException at i + 1, and a non-field in a field position
            // throws InvalidCastException.
            project.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblDts] ([nID]) VALUES (@p0)", -1, (int)id);
            FieldValueCollection values = project.FieldValuesToSave();
            for (int i = 0; i < fieldsAndValues.Length; i += 2)
            {
                values.Add((DeclaredDtsField)fieldsAndValues[i], fieldsAndValues[i + 1]);
            }
            project.Records.GetRecord((int)id, false).Update(values);
        }

        /// <summary>
        /// The file, with that text, attached to the rule as a user attaches it in the web API.
        /// </summary>
        private void Attach(int rule, string name, string text)
        {
            // The attachment is written in two halves: the file goes into the attachment folder of
            // the rule's ImportFiles field, and the tblAttachments row names the rule, that field,
            // the import-files category and the file's name.
            string folder = VNDtsAttachments.Folder(_config, CI.ImportFiles.GID, rule);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            _config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblAttachments] ([nCompositeID], [nID], [nFieldID], [nCategory], [tAttachments], [dCreated]) " +
                "VALUES (1, @p0, @p1, @p2, @p3, @p4)", -1, rule, CI.ImportFiles.ID, VNAttachment.CATEGORY_IMPORT_FILES, name, DateTime.Now);
        }

        /// <summary>
        /// Opens the licence store anew on each use; there is no cached instance to go stale
        /// between the pass and the checks.
        /// </summary>
        private VNDataStore Licences => Store(_server, "Licenses_mdb", VNDataStore.DataStoreType.License);

        private void AddLogon(string token, DateTime timeLoggedIn)
        {
            Licences.ExecuteNonQuery("INSERT INTO [tblLogon] ([tLogonName], [tToken], [dTimeLoggedIn]) VALUES (@p0, @p1, @p2)", -1, "ann", token, timeLoggedIn);
        }

        private int Logons(string token)
        {
            // Number of logon rows with that token; 0 means the pass removed them.
            return MqCenUtils.IfNullL(Licences.ExecuteScalar("SELECT COUNT(*) FROM [tblLogon] WHERE [tToken] = @p0", token));
        }

        private static DtsRecord Get(VNProject project, int id)
        {
            return project.Records.GetRecord(id);
        }

        private ExecutableActionBase.ExecutionStatusEnum ExecStatus(int actionID)
        {
            // Reads the status of the action's row in tblActionExec, which the life cycle step
            // writes.
            return (ExecutableActionBase.ExecutionStatusEnum)MqCenUtils.IfNullL(_actions.DataStore(VNDataStore.DataStoreType.Records)
                .ExecuteScalar("SELECT [nStatus] FROM [tblActionExec] WHERE [nActionID] = @p0", actionID));
        }

        /// <summary>
        /// A pass as the service runs it with the working hours of maintenance its configuration
        /// names: in an application domain of its own, whose configuration file is the tests' own
        /// with those hours.
        /// </summary>
        private void PassWithWorkingHours(string hours)
        {
            // Starts from the tests' own configuration file and changes only the maintenance
            // working-hours setting. First throws if that key is absent.
            XDocument config = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.Root.Element("appSettings").Elements("add").First(e => (string)e.Attribute("key") == WorkingHours.SETTING_PREFIX + WorkingHours.Type.Maintenance)
                .SetAttributeValue("value", hours);
            string file = Path.Combine(_server, "WorkingHours.config");
            config.Save(file);
            // The same base directory lets the new domain load the same assemblies; only the
            // configuration file differs, so the changed hours apply only inside that domain.
            AppDomain domain = AppDomain.CreateDomain("Pass", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                // The callback uses no locals or fields, so nothing of this test object has to
                // cross into the other domain.
                domain.DoCallBack(() => new ServiceTasksExecuter().ExecuteAll());
            }
            finally
            {
                // Unloaded in finally, so a pass that throws still leaves no domain behind.
                AppDomain.Unload(domain);
            }
        }

        [TestMethod()]
        public void PassDoesEachStepTest()
        {
            // Five months back, against the type's depreciation period of 10.
            DateTime bought = DateTime.Today.AddMonths(-5);
            int dock = Add(_assets, Res.Name, "Dock", Res.UsageType, (int)Asset.UsageEnum.AssetType, Res.Price, 200m);
            // The laptop type costs 1000 and requires a dock that costs 200, so its Cost is
            // expected to be 1200.
            int laptopType = Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType, Res.Price, 1000m, Res.Required_Assets, dock.ToString(),
                Res.Depreciation_Period, 10, Res.Warranty_Period, 24);
            int laptop = Add(_assets, Res.Name, "Laptop 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, laptopType, Res.Price, 1000m, Res.Purchase_Date, bought);
            // Belongs to an organisational unit with a 14-day not-seen limit, and was last seen 20
            // days ago, so it is expected to be flagged.
            int spare = Add(_assets, Res.Name, "Laptop 2", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, laptopType, Res.Price, 800m, Res.Organizational_Unit, "/Students",
                Res.Source_Timestamp, DateTime.Now.AddDays(-20));
            // Starts typed as the dock; the software installation below links it to the laptop
            // type, and the pass is expected to retype it.
            int licence = Add(_assets, Res.Name, "Office licence", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, dock);
            Add(_software, SWInstallation.DtsFields.Asset_Instance, licence, SWInstallation.DtsFields.Asset_Type, laptopType);
            Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblOrganizationalUnits] ([nID], [tName], [nNotSeenRecentlyDays]) VALUES (1, '/Students', 14)");
            int sample = Add(_assets, Res.Name, "Sample laptop", Res.UsageType, (int)Asset.UsageEnum.Asset);
            _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [tblDts] SET [SampleData] = 1 WHERE [nID] = @p0", -1, sample);
            _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblWebViews] ([nID], [tName]) VALUES (1, 'Asset')");
            _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblWebViewFields] ([nViewID], [nFieldID]) VALUES (1, 2)");

            // One user last logged on 40 days ago and is expected to be flagged; the other logged
            // on a day ago and is not.
            int ann = Add(_users, Usr.Full_Name, "Ann Away", Usr.LastLogonTime, DateTime.Now.AddDays(-40));
            int bob = Add(_users, Usr.Full_Name, "Bob Here", Usr.LastLogonTime, DateTime.Now.AddDays(-1), Usr.Email_1, "bob@example.org");
            // A closed repair with a contact and a charge of 45 is expected to get a money
            // transaction with that balance.
            int repair = Add(_helpDesk, HDTicket.DtsFields.Summary, "Screen replaced", HDTicket.DtsFields.Contact, bob, HDTicket.DtsFields.Charge_Amount, 45m,
                HDTicket.DtsFields.ClosedDate, DateTime.Today);
            int check = Add(_actions, Act.UsageType, (int)VNAction.UsageEnum.Action, Act.ActionType, (int)VNAction.ActionTypeEnum.Manual, Act.EarliestStartDate, DateTime.Today.AddDays(-1),
                Act.Name, "Check the laptop");
            // One logon is an hour old and one is current; only the old one is expected to go.
            AddLogon("expired", DateTime.Now.AddHours(-1));
            AddLogon("fresh", DateTime.Now);

            // Only CalculateDepreciation is enabled. RemoveSample and MoneyTransactionsImport are
            // set to run now instead of on an interval.
            Item(_config, ConfigurationItem.RecordIDs.CalculateDepreciation, CI.Interval, 1, CI.IntervalUnits, (int)ScheduledTask.IntervalUnitsEnum.Days, CI.Enabled, 1);
            Item(_config, ConfigurationItem.RecordIDs.StartReconcileInstallations, CI.Interval, 1, CI.IntervalUnits, (int)ScheduledTask.IntervalUnitsEnum.Days);
            Item(_config, ConfigurationItem.RecordIDs.RemoveSample, CI.RunNow, 1);
            Item(_config, ConfigurationItem.RecordIDs.MoneyTransactionsImport, CI.RunNow, 1);
            Item(_connectors, ConfigurationItem.RecordIDs.LifeCycleActionsExec_Task, CI.Interval, 5);
            // The pass reads the two CSV files from numbered subfolders of the external imports
            // folder. The row in folder 28 is expected to become a location, and the row in folder
            // 5 a fine charged to the user whose e-mail it names.
            string imports = BRAVOVIOInstallationPaths.ExternalImportsFolder();
            Directory.CreateDirectory(Path.Combine(imports, "28"));
            File.WriteAllText(Path.Combine(imports, "28", "schools.csv"), "Country,City,Building\nUSA,Boston,North High\n");
            Directory.CreateDirectory(Path.Combine(imports, "5"));
            File.WriteAllText(Path.Combine(imports, "5", "fines.csv"), "Person,Amount,Description\nbob@example.org,12.50,Late book\n");

            new ServiceTasksExecuter().ExecuteAll();

            Assert.AreEqual(0, Logons("expired"));
            Assert.AreEqual(1, Logons("fresh"));
            // Total_Assets counts the two laptops. Total_Cost is 1000 + 800, the prices of those
            // two.
            Assert.AreEqual(1200m, Get(_assets, laptopType).GetFieldValueC(Res.Cost));
            Assert.AreEqual(2, Get(_assets, laptopType).GetFieldValueL(Res.Total_Assets));
            Assert.AreEqual(1800m, Get(_assets, laptopType).GetFieldValueC(Res.Total_Cost));
            // The warranty expiry is the purchase date plus the type's 24-month warranty.
            Assert.AreEqual(bought.AddMonths(24), Get(_assets, laptop).GetFieldValueD(Res.Warranty_Expiry_Date));
            // 500 matches the price of 1000 reduced by 5 of the type's 10 depreciation periods,
            // counting months since purchase.
            Assert.AreEqual(500m, Get(_assets, laptop).GetFieldValueC(Res.Current_Value));
            Assert.AreEqual(laptopType, Get(_assets, licence).GetFieldValueL(Res.AssetType));
            Assert.AreEqual(1, Get(_assets, spare).GetFieldValueL(Res.NeedsAttention_NotSeenRecently));
            Assert.IsNull(Get(_assets, sample));
            // The view's one field, ID 2, is expected to appear as [Name] in the XML the pass
            // writes.
            StringAssert.Contains(_assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar("SELECT [mXMLData] FROM [tblWebViews]").ToString(), "[Name]</Field>");
            // Only the enabled depreciation item is checked for a LastRun within the last five
            // minutes.
            Assert.IsTrue(Get(_config, (int)ConfigurationItem.RecordIDs.CalculateDepreciation).GetFieldValueD(CI.LastRun) > DateTime.Now.AddMinutes(-5));
            Assert.AreEqual("North High", _session.Locations.FirstWithAnyKey("North High").Name);

            MoneyTransactionCollection charges = new MoneyTransactionCollection(_session);
            charges.Load();
            int repairCharge = Get(_helpDesk, repair).GetFieldValueL(HDTicket.DtsFields.Money_Transaction);
            Assert.AreEqual(45m, charges.Get(repairCharge).Balance);
            // The fine is recognised by its balance of 12.5 and its person, and it must not be the
            // repair's transaction.
            Assert.IsTrue(charges.Any(c => c.ID != repairCharge && c.Balance == 12.5m && c.DtsRecord.GetFieldValueL(MoneyTransaction.DtsFields.Person) == bob));

            // The manual action could start yesterday, so the life cycle step is expected to move
            // it to InProgress.
            Assert.AreEqual(ExecutableActionBase.ExecutionStatusEnum.InProgress, ExecStatus(check));
            Assert.AreEqual(1, Get(_users, ann).GetFieldValueL(Usr.NeedsAttention_NotSeenRecently));
            Assert.AreEqual(0, Get(_users, bob).GetFieldValueL(Usr.NeedsAttention_NotSeenRecently));
        }

        [TestMethod()]
        public void PassLeavesTheKPIsWithoutALicenceTest()
        {
            // An organisation with one member user and one asset.
            int vendor = Add(_users, Usr.Full_Name, "Vector Networks", Usr.Security_Type, (int)UserAccount.SecurityType.Organization);
            Add(_users, Usr.Full_Name, "Ann Member", Usr.Organization, vendor);
            Add(_assets, Res.Name, "Laptop 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.Organization, vendor);

            new ServiceTasksExecuter().ExecuteAll();
            // The pass leaves Number_Of_Users at 0, while a direct UpdateKPIs call counts the
            // member and the asset.
            Assert.AreEqual(0, Get(_users, vendor).GetFieldValueL(Usr.Number_Of_Users));

            _session.Organizations.UpdateKPIs();
            Assert.AreEqual(1, Get(_users, vendor).GetFieldValueL(Usr.Number_Of_Users));
            Assert.AreEqual(1, Get(_users, vendor).GetFieldValueL(Usr.Number_Of_Assets));
        }

        [TestMethod()]
        public void RepairWithoutContactIsNoChargeTest()
        {
            // The same closed, charged repair as in PassDoesEachStepTest, but without a Contact.
            int repair = Add(_helpDesk, HDTicket.DtsFields.Summary, "Screen replaced", HDTicket.DtsFields.Charge_Amount, 45m, HDTicket.DtsFields.ClosedDate, DateTime.Today);

            new ServiceTasksExecuter().ExecuteAll();

            // Money_Transaction stays 0 and no transaction exists at all.
            Assert.AreEqual(0, Get(_helpDesk, repair).GetFieldValueL(HDTicket.DtsFields.Money_Transaction));
            MoneyTransactionCollection charges = new MoneyTransactionCollection(_session);
            charges.Load();
            Assert.AreEqual(0, charges.Count());
        }

        [TestMethod()]
        public void PassImportsTheUsersFileOfTheExcelUsersRuleTest()
        {
            int rule = ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL;
            // The rule uses the well-known Excel-import ID rather than an ID from Add.
            Item(_config, (ConfigurationItem.RecordIDs)rule, CI.Name, "Import users from Excel", CI.EntityType, (int)ImportRule.ImportEntityType.UserAccount,
                CI.SourceType, (int)ImportRule.SourceSystemType.Excel, CI.Enabled, (int)YesNo.Values.Yes);
            Attach(rule, "users.csv", "Unique ID,First Name,Last Name,Email 1\nu1,Ann,Lee,ann@school.org\n");

            new ServiceTasksExecuter().ExecuteAll();

            // The pass imports the files in the background, on a session of its own.
            UserAccount ann = null;
            // Polls up to 600 times at 100 ms, about a minute, until the imported user appears.
            for (int i = 0; i < 600 && (ann = _session.UserAccounts.FirstWithExternalID_Excel("u1")) == null; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // ann?.Name turns a timeout into a failed equality check instead of a
            // NullReferenceException.
            Assert.AreEqual("Ann Lee", ann?.Name);
        }

        [TestMethod()]
        public void PassImportsTheAssetsOfAnEnabledJAMFRuleTest()
        {
            // A second project on the assets database, so the imported computer is read back
            // through _assets.
            Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase]) VALUES (9, 'Hardware', 24, 'MqAssets')");
            int rule = Add(_config, CI.Name, "JAMF School", CI.EntityType, (int)ImportRule.ImportEntityType.Assets, CI.SourceType, (int)ImportRule.SourceSystemType.JAMF_Pro,
                CI.Enabled, (int)YesNo.Values.Yes, CI.UserName, "api", CI.SecretKey, "key", CI.EntitiesToSynchronize, "Desktop");
            // The attached JSON is what the pass reads; the computer's udid is expected to become
            // ExternalID, as the query below uses.
            Attach(rule, "jamf.json", "{\"computers\":[{\"id\":1,\"name\":\"Lab iMac\",\"udid\":\"C-1\",\"serial_number\":\"SNC1\",\"managed\":true,\"model\":\"iMac 24-inch\"}]}");

            new ServiceTasksExecuter().ExecuteAll();

            Assert.AreEqual("Lab iMac", MqCenUtils.IfNull(_assets.ExecuteScalar("SELECT [Name] FROM [tblDts] WHERE [ExternalID] = 'C-1'")));
        }

        [TestMethod()]
        public void InsideWorkingTimeTheOutsideOnlyStepsDontRunTest()
        {
            int laptopType = Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType, Res.Price, 1000m, Res.Depreciation_Period, 10);
            int laptop = Add(_assets, Res.Name, "Laptop 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, laptopType, Res.Price, 1000m, Res.Purchase_Date, DateTime.Today.AddMonths(-5));
            int sample = Add(_assets, Res.Name, "Sample laptop", Res.UsageType, (int)Asset.UsageEnum.Asset);
            _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [tblDts] SET [SampleData] = 1 WHERE [nID] = @p0", -1, sample);
            Item(_config, ConfigurationItem.RecordIDs.CalculateDepreciation, CI.RunNow, 1);
            Item(_config, ConfigurationItem.RecordIDs.RemoveSample, CI.RunNow, 1);

            // Hours of 0-24 put the whole day inside working time.
            PassWithWorkingHours("0-24");

            // With the whole day inside working time, the type's totals stay 0 and the sample
            // record remains. The asset's own current value is still 500, so that figure does not
            // depend on the steps that wait for outside working time.
            Assert.AreEqual(0m, Get(_assets, laptopType).GetFieldValueC(Res.Cost));
            Assert.AreEqual(0, Get(_assets, laptopType).GetFieldValueL(Res.Total_Assets));
            Assert.IsNotNull(Get(_assets, sample));
            Assert.AreEqual(500m, Get(_assets, laptop).GetFieldValueC(Res.Current_Value));
        }

        [TestMethod()]
        public void PassThatCantOpenItsSessionWritesNothingTest()
        {
            int check = Add(_actions, Act.UsageType, (int)VNAction.UsageEnum.Action, Act.ActionType, (int)VNAction.ActionTypeEnum.Manual, Act.EarliestStartDate, DateTime.Today.AddDays(-1));
            Item(_connectors, ConfigurationItem.RecordIDs.LifeCycleActionsExec_Task, CI.Interval, 5);
            AddLogon("expired", DateTime.Now.AddHours(-1));
            // Points the logon info at a missing session file, so the pass cannot open its
            // session.
            File.WriteAllText(Path.Combine(_server, "ServiceLogonInfo.txt"), "User=Administrator\nCenSessionFile=Missing.txt\n");

            new ServiceTasksExecuter().ExecuteAll();

            // The old logon is kept and the action stays NewAction. The life cycle item, made
            // without Enabled, still reads 0.
            Assert.AreEqual(1, Logons("expired"));
            Assert.AreEqual(ExecutableActionBase.ExecutionStatusEnum.NewAction, ExecStatus(check));
            Assert.AreEqual(0, Get(_connectors, (int)ConfigurationItem.RecordIDs.LifeCycleActionsExec_Task).GetFieldValueL(CI.Enabled));
        }

        [TestMethod()]
        public void SecondPassWhileOneRunsReturnsAtOnceTest()
        {
            AddLogon("expired", DateTime.Now.AddHours(-1));
            // The flag is private and static, so it is set through reflection and lasts for the
            // whole application domain.
            FieldInfo isRunning = typeof(ServiceTasksExecuter).GetField("_isRunning", BindingFlags.Static | BindingFlags.NonPublic);
            isRunning.SetValue(null, true);
            try
            {
                new ServiceTasksExecuter().ExecuteAll();
                // While the flag is set, the pass returns without removing the old logon. It also
                // leaves the flag it did not set still true.
                Assert.AreEqual(1, Logons("expired"));
                Assert.IsTrue((bool)isRunning.GetValue(null));
            }
            finally
            {
                // Reset in finally; otherwise every later pass in this domain would return at
                // once.
                isRunning.SetValue(null, false);
            }
            // With the flag cleared, the same pass removes the logon, so the flag was the only
            // thing that stopped it.
            new ServiceTasksExecuter().ExecuteAll();
            Assert.AreEqual(0, Logons("expired"));
        }
    }
}
