/*
 * Runs the import code end to end against a new server folder and session for each test, with a
 * users, an assets and a configuration project. Install fills the shared fields before every test.
 * Helpers add an enabled Excel import rule to the configuration project and write CSV files or
 * hand-built xlsx workbooks into a drop folder. Each test creates its rule before it calls an
 * importer, then reads the records back through the session. It checks the records' values, their
 * integration source against the rule's ID, and the counters kept on the rule record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Tests;
using static Tests.TestServer;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Res = MqCenCore.Asset.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace RecordImporter.Tests
{
    /// <summary>
    /// The Excel/CSV importers, the file validator, the logon activity report and the matching of
    /// imported users, on a fresh database of the SQL Server stand-in with a users, an assets and a
    /// configurations project, laid out as the README's (IDs that are not their templates'), and on
    /// files the tests write.
    /// </summary>
    [TestClass()]
    public class ImportTests
    {
        /// <summary>
        /// Root folder of the current test; the drop, logons and install folders the tests use are
        /// made under it.
        /// </summary>
        private string _server;
        private MqCensusSessionCore _session;
        private VNProject _users, _assets, _config;

        /// <summary>
        /// Runs before every test, so each test starts from a new folder and database and the
        /// fields below are never shared between tests.
        /// </summary>
        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            // Set before the session is opened, so the install folder is in place for everything
            // the test runs afterwards.
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(_server, "install"));
            // Each tuple follows the column order used by the inserts further down: ID, name,
            // template ID, database, main table. Only the users project names a main table,
            // tblUser, which CountUsers queries. The template IDs (2, 1, 3) differ from the
            // project IDs, so a lookup by ID would return the wrong project.
            _session = TestServer.OpenSession(_server, "(1, 'Users', 2, 'MqUsers', 'tblUser'), (2, 'Assets', 1, 'MqAssets', NULL), (3, 'Configuration', 3, 'MqConfig', NULL)");
            // The three projects are found by template, not by ID, which is why the mismatched IDs
            // above do not matter here.
            _users = _session.Projects.GetUsersProject();
            _assets = _session.Projects.GetResourcesProject();
            _config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
        }

        /// <summary>
        /// Adds an enabled Excel-sourced rule record for the entity, named "Excel " plus the
        /// entity. It returns the record's ID, which the importers store as the records'
        /// IntegrationSource and on which they keep their counters. uniqueFields defaults to empty,
        /// so the rule then names no unique column.
        /// </summary>
        private int Rule(ImportRule.ImportEntityType entity, string uniqueFields = "")
        {
            return Add(_config, CI.Name, "Excel " + entity, CI.EntityType, (int)entity, CI.SourceType, (int)ImportRule.SourceSystemType.Excel,
                CI.Enabled, (int)YesNo.Values.Yes, CI.UniqueFields, uniqueFields);
        }

        /// <summary>
        /// Creates the drop folder if needed and overwrites any file of that name.
        /// </summary>
        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(_server, "drop", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A workbook of one sheet with the rows (the first is the header), each cell an inline string.
        /// </summary>
        private string WriteXlsx(string name, params string[][] rows)
        {
            // Writes the same drop folder as WriteFile, so both kinds of file sit side by side.
            string path = Path.Combine(_server, "drop", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Create mode makes a new file and fails if one already exists, so writing the same
            // name twice works only because the import moved the first workbook away.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Each entry's writer is disposed before the next entry is created, because a zip
                // archive in Create mode allows only one open entry at a time. The UTF-8 encoding
                // has no byte-order mark, and the XML declaration is prepended to every part.
                void Part(string entry, string xml)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
                    }
                }
                const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The content types declare defaults for rels and xml parts, plus overrides for
                // the workbook and its single sheet.
                Part("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                // The package relationship points to the workbook; the workbook's rId1 is resolved
                // through its own relationships part to sheet1.
                Part("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // Rows are numbered from 1, and a cell's column letter is 'A' plus its index: the
                // third cell of the first row becomes C1. Only 26 columns can therefore be
                // addressed. Cells are inline strings, so no shared-strings part is needed, and
                // Escape keeps characters such as & and < from breaking the XML.
                Part("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + main + "\"><sheetData>" + string.Concat(rows.Select((row, r) => "<row r=\"" + (r + 1) + "\">" +
                    string.Concat(row.Select((cell, c) => "<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(cell) + "</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
            }
            return path;
        }

        private UserAccount UserWithExcelID(string id)
        {
            return _session.UserAccounts.FirstWithExternalID_Excel(id);
        }

        private int CountUsers()
        {
            // Counts every row of tblUser, whatever its state, so it measures whether an import
            // added accounts or updated existing ones.
            return MqCenUtils.IfNullL(_users.ExecuteScalar("SELECT COUNT(*) FROM [tblUser]"));
        }

        [TestMethod()]
        public void ImportUsersFromCsvMakesThenUpdatesAccounts()
        {
            // The rule is left with no unique fields.
            int rule = Rule(ImportRule.ImportEntityType.UserAccount);
            // The Groups column is empty for the second row, so that account gets only the default
            // group.
            string header = "Unique ID,First Name,Last Name,Email 1,Groups\n";
            // The e-mail in the first row is mixed case; the assertion below shows it is stored in
            // lower case.
            new ExcelImporter(_session).ImportUsers(true, WriteFile("users.csv", header + "u1,Ann,Lee,Ann@School.org,Teachers\nu2,Bob,Ray,bob@school.org,\n"));

            UserAccount ann = UserWithExcelID("u1");
            Assert.IsNotNull(ann);
            Assert.AreEqual("Ann Lee", ann.Name);
            Assert.AreEqual("ann@school.org", ann.DtsRecUser.GetFieldValueS(Usr.Email_1));
            // The account holds the default Users group as well as the group named in the file.
            CollectionAssert.AreEquivalent(new[] { "Users", "Teachers" }, ann.Groups);
            Assert.AreEqual(3, ann.DtsRecUser.GetFieldValueL(Usr.Category), "the category of the Teachers group, as its choice's ID");
            Assert.AreEqual(rule, ann.DtsRecUser.GetFieldValueL(Usr.IntegrationSource));
            Assert.IsNotNull(UserWithExcelID("u2"));
            // The imported CSV is renamed with a suffix and a .bak extension, so exactly one
            // backup exists after the first run.
            Assert.IsTrue(Directory.GetFiles(Path.Combine(_server, "drop"), "users_*.csv.bak").Length == 1, "the imported file is moved aside");
            DtsRecord ruleRecord = _config.Records.GetRecord(rule);
            // Both rows of the first run count as added.
            Assert.AreEqual(2, ruleRecord.GetFieldValueL(CI.Total_Added));

            // Reuses the file name; only the last name changes, and Name is expected to follow it.
            new ExcelImporter(_session).ImportUsers(true, WriteFile("users.csv", header + "u1,Ann,Smith,ann@school.org,Teachers\n"));
            // Still two accounts, because the row is matched on the Excel external ID and updates
            // the existing account.
            Assert.AreEqual(2, CountUsers());
            Assert.AreEqual(ann.ID, UserWithExcelID("u1").ID);
            Assert.AreEqual("Smith", UserWithExcelID("u1").DtsRecUser.GetFieldValueS(Usr.Last_Name));
            Assert.AreEqual("Ann Smith", UserWithExcelID("u1").Name);
            // The single row of the second run is counted as synchronized.
            Assert.AreEqual(1, _config.Records.GetRecord(rule).GetFieldValueL(CI.Total_Synchronized));
        }

        [TestMethod()]
        public void ImportAssetsFromXlsxMakesThenUpdatesAssets()
        {
            // The rule names Unique ID as its unique column, which is how a rerun finds existing
            // assets.
            int rule = Rule(ImportRule.ImportEntityType.Asset, "Unique ID");
            // An asset-type record that the file's Asset Type column is matched against by name.
            int laptop = Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            string[] header = { "Unique ID", "Name", "Asset Type", "Serial Number" };
            // The second row spells the type in lower case; the test only checks that its asset is
            // created. The returned task is waited on so that the records exist before they are
            // read.
            new ExcelImporter(_session).ImportAssets(true, WriteXlsx("assets.xlsx", header, new[] { "a1", "Laptop 1", "Laptop", "SN1" }, new[] { "a2", "Laptop 2", "laptop", "SN2" })).Wait();

            // Assets are looked up directly in tblDts by their ExternalID_Excel column.
            int[] ids = _assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID_Excel] = @p0", "a1");
            Assert.AreEqual(1, ids.Length);
            DtsRecord first = _assets.Records.GetRecord(ids[0]);
            Assert.AreEqual("Laptop 1", first.GetFieldValueS(Res.Name));
            Assert.AreEqual("SN1", first.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual(laptop, first.GetFieldValueL(Res.AssetType));
            Assert.AreEqual(rule, first.GetFieldValueL(Res.IntegrationSource));
            // Imported assets get this automation list set.
            Assert.AreEqual("1;2;3", first.GetFieldValueS(Res.DisableAutomations));
            Assert.AreEqual(1, _assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID_Excel] = @p0", "a2").Length);

            new ExcelImporter(_session).ImportAssets(true, WriteXlsx("assets.xlsx", header, new[] { "a1", "Laptop One", "Laptop", "SN1" })).Wait();
            Assert.AreEqual("Laptop One", _assets.Records.GetRecord(ids[0]).GetFieldValueS(Res.Name));
            // After the rerun, exactly the two imported rows have usage type 1, so the second run
            // updated and did not add.
            Assert.AreEqual(2, MqCenUtils.IfNullL(_assets.ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [nUsageType] = 1")));
            Assert.AreEqual(1, _config.Records.GetRecord(rule).GetFieldValueL(CI.Total_Synchronized));
            // Processed and synchronized both count the single row of the last run.
            Assert.AreEqual(1, _config.Records.GetRecord(rule).GetFieldValueL(CI.Total_Processed));
        }

        /// <summary>
        /// Two countries of one name, as a roster made one per school: USA > Springfield, and
        /// USA > Boston > North High (the school given); an asset rule, a users' rule whose Location
        /// mapping makes missing locations or not, and an asset type.
        /// </summary>
        private VNLocation TwoCountriesOfOneName(bool create)
        {
            // An asset rule and a users rule. Only the users rule's ID is kept, because the
            // Location mapping below is attached to it.
            Rule(ImportRule.ImportEntityType.Asset, "Unique ID");
            int users = Rule(ImportRule.ImportEntityType.UserAccount);
            Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            // Each call creates a new country, so two countries share the same name.
            VNLocation Usa() { VNLocation usa = new VNLocation(_session) { Name = "USA", Level = VNLocation.LevelEnum.Country }; usa.Add(); return usa; }
            // The first country gets only a city; the school lies under the second.
            _session.Locations.FindMatchOrCreateInLevel("Springfield", Usa(), null, true);
            // Binds the users rule's Location field to the external column Location, with the
            // create-if-missing flag taken from the argument. nMappingID is the literal 1; nID
            // holds the rule's ID and nFieldID holds the field's ID.
            _config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblImp_MappingField] ([nMappingID], [nID], [nFieldID], [tExternalFieldName], [bCreateChoiceValIfMissing]) VALUES (1, @p0, @p1, 'Location', @p2)", -1, users, Usr.Location.ID, create ? 1 : 0);
            // Five locations now exist: two countries, two cities and the school, which is
            // returned.
            return _session.Locations.FindMatchOrCreateInLevel("North High", _session.Locations.FindMatchOrCreateInLevel("Boston", Usa(), null, true), null, true);
        }

        [TestMethod()]
        public void LocationColumnsGiveTheAssetAndTheUserTheLocationOfTheirPath()
        {
            string levels = "Country,City,Building\n";
            // Neither rule makes a location: the users' mapping doesn't allow it, the assets' converter makes none.
            VNLocation school = TwoCountriesOfOneName(false);
            // The four rows give, in turn, a full path, a path ending at the city, a path with no
            // city, and a path with no country. The mapping forbids creating locations.
            new ExcelImporter(_session).ImportUsers(true, WriteFile("users.csv", "Unique ID,First Name,Last Name," + levels + "u1,Hal,Lee,USA,Boston,North High\nu2,Ivy,Lee,USA,Boston,\nu3,Joe,Lee,USA,,North High\nu4,Kay,Lee,,Boston,North High\n"));
            new ExcelImporter(_session).ImportAssets(true, WriteFile("assets.csv", "Unique ID,Name,Asset Type," + levels + "a7,Lab Laptop,Laptop,USA,Boston,North High\n")).Wait();

            DtsRecord asset = _assets.Records.GetRecord(_assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID_Excel] = 'a7'").Single());
            // The file has no serial column, so the field stays empty.
            Assert.AreEqual("", asset.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual(school.ID, asset.GetFieldValueL(Res.Location), "the asset");
            Assert.AreEqual(school.ID, UserWithExcelID("u1").DtsRecUser.GetFieldValueL(Usr.Location), "the user of the school");
            // With the building blank, the user gets the city, which is the school's parent.
            Assert.AreEqual(school.ParentID, UserWithExcelID("u2").DtsRecUser.GetFieldValueL(Usr.Location), "the user of the city");
            Assert.AreEqual(school.ID, UserWithExcelID("u3").DtsRecUser.GetFieldValueL(Usr.Location), "a path with a blank level");
            Assert.AreEqual(school.ID, UserWithExcelID("u4").DtsRecUser.GetFieldValueL(Usr.Location), "a path with a blank country");
            // Only the two cities and the school have a parent, so a count of three shows that no
            // location was added.
            Assert.AreEqual(3, MqCenUtils.IfNullL(_session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteScalar("SELECT COUNT(*) FROM [tblLocations] WHERE [nParentID] > 0")), "no location made");
        }

        [TestMethod()]
        public void MissingLevelsOfAPathAreMadeOnceUnderTheCountryThatHoldsItsOtherLevels()
        {
            // Keeps the Boston of the second country, the one holding the school, to compare
            // parents with later.
            VNLocation boston = new VNLocation(_session, TwoCountriesOfOneName(true).ParentID);
            // Two rows name the same new building, and the third uses a country name that also
            // exists as a city.
            new ExcelImporter(_session).ImportUsers(true, WriteFile("users.csv", "Unique ID,First Name,Last Name,Country,City,Building\nu1,Hal,Lee,USA,Boston,New School\nu2,Ivy,Lee,USA,Boston,New School\nu3,Joe,Lee,Springfield,Beirut,American School\n"));
            // The asset's single Location column holds a slash-separated path.
            new ExcelImporter(_session).ImportAssets(true, WriteFile("assets.csv", "Unique ID,Name,Asset Type,Location\na7,Lab Laptop,Laptop,USA/Boston/South High\n")).Wait();

            VNLocation school = new VNLocation(_session, (int)UserWithExcelID("u1").DtsRecUser.GetFieldValueL(Usr.Location));
            Assert.AreEqual("USA/Boston/New School", school.ResolveFullName());
            Assert.AreEqual(boston.ID, school.ParentID);
            Assert.AreEqual(VNLocation.LevelEnum.LEVEL_LOCATION, school.Level);
            // The second row reuses the building made for the first, rather than adding another.
            Assert.AreEqual(school.ID, UserWithExcelID("u2").DtsRecUser.GetFieldValueL(Usr.Location), "made once");
            // Five locations from the helper, plus one new building, plus a new country with its
            // city and school for the third row, give nine. The asset adds none.
            Assert.AreEqual(9, MqCenUtils.IfNullL(_session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteScalar("SELECT COUNT(*) FROM [tblLocations]")), "no second Boston");
            Assert.AreEqual("Springfield/Beirut/American School", new VNLocation(_session, (int)UserWithExcelID("u3").DtsRecUser.GetFieldValueL(Usr.Location)).ResolveFullName(), "a country is no city of its name");
            // The asset's unknown building is not created; it gets the city of its path.
            Assert.AreEqual(boston.ID, _assets.Records.GetRecord(_assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID_Excel] = 'a7'").Single()).GetFieldValueL(Res.Location), "the asset, its city");
        }

        [TestMethod()]
        public void ValidatorReportsTheErrorsOfABadRow()
        {
            // Prepares the assets setup that the validator checks the file against.
            ExcelImporter.SetupAssets(_session);
            Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            // The header holds an unknown Colour column. The second data row has an unknown type,
            // an empty serial and an impossible date; the other rows are valid.
            string path = WriteFile("assets.csv", "Name,AssetType,Serial Number,Manufacture Date,Colour\n" +
                "Laptop 1,Laptop,SN1,2024-01-05,red\nLaptop 2,Spaceship,,31/31/2024,blue\nLaptop 3,Laptop,SN3,2024-02-01,green\n");

            ExcelImportValidator validator = new ExcelImportValidator(_session, path, ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL);

            List<string> errors = validator.GetListErrors();
            // The double space is part of the expected text.
            Assert.AreEqual("Processing  Assets project", errors[0]);
            Assert.IsTrue(errors[1].Contains("Invalid column name: Colour"));
            Assert.IsTrue(errors.Any(e => e.StartsWith("EMPTY CELL: [COLUMN:'Serial Number', 3, ROW 2]")), string.Join("\n", errors));
            CollectionAssert.Contains(errors, "Invalid date in column 'Manufacture Date' at row 2: 31/31/2024");
            CollectionAssert.Contains(errors, "Invalid Asset type in column 'AssetType' at row 2: Spaceship");
            // Five messages: the project line, the unknown column, and the empty cell, bad date
            // and bad type of the one bad row.
            Assert.AreEqual(5, errors.Count, string.Join("\n", errors));
            Assert.IsTrue(File.Exists(path + ".err"), "a file with errors is renamed .err");
        }

        [TestMethod()]
        public void LogonActivityFileIsReadIntoItsReport()
        {
            string folder = Path.Combine(_server, "logons");
            Directory.CreateDirectory(folder);
            // One file per month. The later file ends with a log-off line, which is the latest
            // entry of all.
            File.WriteAllText(Path.Combine(folder, "MqLogonsMar2024.csv"), "2024-03-02 09:00:00,[Log On],1,ann,PC1,11,Assets,1,Named,User\n" +
                "2024-03-04 10:00:00,[Log On],1,bob,PC2,12,Assets,1,Named,User\n2024-03-05 08:00:00,[Log Off],2,bob,PC2,12,Assets,1,Named,User\n");
            File.WriteAllText(Path.Combine(folder, "MqLogonsFeb2024.csv"), "2024-02-10 09:00:00,[Log On],1,ann,PC1,10,Assets,1,Named,User\n" +
                "2024-02-11 09:00:00,[Log On],1,ann,PC1,13,Assets,1,Named,User\n");
            VZFileNameGenerator names = new VZFileNameGenerator();
            // Builds the list of file names for 40 days back from the most recent date found in
            // files matching the pattern. The window reaches the earlier month, so both files are
            // read.
            names.CreateLogonsFilesNamesFromLastNDays(40, names.getMoreRecentDate(folder, "MqLogons*.csv"));
            VZLogonsActivityDataManager report = new VZLogonsActivityDataManager();

            report.SetDataOnDataTable(new VZLogonsActivityFileReader().Read(folder, names.FilesNamesList));

            // The latest entry overall belongs to bob, so he is reported as last active.
            Assert.AreEqual("bob", report.GetUserClientLastActiveData().user);
            StringAssert.Contains(report.GetUserLastActiveData(), "User: bob");
            string byMonth = report.GetLogonsUserByMonths();
            StringAssert.Contains(byMonth, "Date: March 2024");
            // Two logons for ann can only come from the earlier month's file. bob's count of one
            // shows that his log-off line is not counted as a logon.
            StringAssert.Contains(byMonth, "User: ann, Number of logons: 2");
            StringAssert.Contains(byMonth, "User: bob, Number of logons: 1");
        }

        /// <summary>
        /// Imports the rows (Unique ID, First Name, Last Name, Email 1) with an Excel users rule,
        /// as the Excel importer does.
        /// </summary>
        private void ImportUsers(params string[] rows)
        {
            // Uses the User entity type, unlike the UserAccount rules above.
            ImportRule rule = ImportRuleCollection.Get(Rule(ImportRule.ImportEntityType.User), _session);
            DataTable table = new DataTable();
            foreach (string column in new[] { "Unique ID", "First Name", "Last Name", "Email 1" })
            {
                table.Columns.Add(column, typeof(string));
            }
            foreach (string row in rows)
            {
                // Split on commas without quoting, so values must not contain commas; the pieces
                // fill the four columns in order.
                table.Rows.Add(row.Split(','));
            }
            // Loads the rule's extra mappings into the table before the import.
            new ExcelDataConverter().LoadAdditionalMappings(table, _users, rule);
            // Every imported account is given the built-in Users group.
            new UserImportRule(_session, rule).Import<UserAccountBase>(table, new[] { UserGroup.BuiltinGroups.Users.Name }, null);
        }

        private int NewUser(string excelID, string email, string lastName)
        {
            // Full_Name is set to the last name, so the account has a display name before any
            // import.
            return Add(_users, Usr.ExternalID_Excel, excelID, Usr.Email_1, email, Usr.Last_Name, lastName, Usr.Full_Name, lastName);
        }

        [TestMethod()]
        public void UserWithoutExternalIDIsMatchedByEmail()
        {
            // The account has no external ID, leaving e-mail as the only way to match it.
            int id = NewUser("", "ann@school.org", "Old");
            ImportUsers("x2,Ann,New,ann@school.org");
            Assert.AreEqual(1, CountUsers());
            Assert.AreEqual("x2", _users.Records.GetRecord(id).GetFieldValueS(Usr.ExternalID_Excel), "the account is linked to the file's ID");
            Assert.AreEqual("New", _users.Records.GetRecord(id).GetFieldValueS(Usr.Last_Name));
        }

        /// <summary>
        /// An account already linked to another ID shares the first row's e-mail, so that row
        /// cannot take it and creates a new account.
        /// </summary>
        [TestMethod()]
        public void UnmatchedUserIsMadeAndOneLinkedToAnotherIDIsNotTaken()
        {
            int other = NewUser("x9", "ann@school.org", "Other");
            ImportUsers("x3,Ann,New,ann@school.org", "x4,Bob,Ray,bob@school.org");
            // The existing account plus two new ones.
            Assert.AreEqual(3, CountUsers());
            Assert.AreEqual("Other", _users.Records.GetRecord(other).GetFieldValueS(Usr.Last_Name), "the account of another ID with the same e-mail stays as it was");
            Assert.AreEqual("Ann New", UserWithExcelID("x3").Name);
            Assert.AreEqual("bob@school.org", UserWithExcelID("x4").DtsRecUser.GetFieldValueS(Usr.Email_1));
        }
    
        [TestMethod()]
        public void HelpDeskTicketDatesAreTakenFromAFile()
        {
            // The help-desk project row is inserted first, then setup and a new trusted session
            // are run, and only after that is the project looked up.
            TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase]) VALUES (4, 'Help desk', 4, 'MqHelpDesk')");
            new ApplicationSetup().Setup(new SetupParams());
            _session.OpenTrustedSession("Administrator", Path.Combine(_server, "Session.txt"), "TRUSTED_SESSION_KEY_PLACEHOLDER");
            VNProject helpDesk = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            int ticket = Add(helpDesk, HDTicket.DtsFields.Summary, "Broken screen");

            // The second row names an ID with no ticket, yet the import still returns true. The
            // ModifiedDate column carries text rather than a date.
            Assert.IsTrue(new ExcelImporter(_session).ImportHDTickets(WriteFile("tickets.csv", "Issue ID,DateofIncident,DateofRepair,ModifiedDate\n" + ticket + ",2024-01-05,2024-01-09,fixed\n999,2024-01-01,2024-01-02,none\n")));

            DtsRecord record = helpDesk.Records.GetRecord(ticket);
            Assert.AreEqual(new DateTime(2024, 1, 5), record.GetFieldValueD(HDTicket.DtsFields.Submitted_Date));
            Assert.AreEqual(new DateTime(2024, 1, 9), record.GetFieldValueD(HDTicket.DtsFields.ClosedDate));
            // The ModifiedDate column's text ends up in the activity log.
            Assert.AreEqual("fixed", record.GetFieldValueS(HDTicket.DtsFields.ActivityLog));
            Assert.IsFalse(helpDesk.Records.Exists(999), "a row of no ticket makes none");
        }

        [TestMethod()]
        public void ImportCsvFilesAreConvertedToXml()
        {
            // Files go into the subfolder 30 of the imports folder.
            string folder = Path.Combine(BRAVOVIOInstallationPaths.ImportsFolder(), "30");
            Directory.CreateDirectory(Path.Combine(folder, "Backup"));
            // The quoted name contains a comma and must remain a single value.
            File.WriteAllText(Path.Combine(folder, "people.csv"), "Name,City\n\"Lee, Ann\",Boston\n");
            // A file under Backup, which the conversion has to skip.
            File.WriteAllText(Path.Combine(folder, "Backup", "old.csv"), "Name\nBob\n");

            new ExcelImporter(_session).ConvertAllImportCSVs();

            DataSet converted = new DataSet();
            // The XML is written next to the CSV, under the same base name.
            converted.ReadXml(Path.Combine(folder, "people.xml"));
            Assert.AreEqual("Lee, Ann", converted.Tables[0].Rows[0]["Name"]);
            Assert.AreEqual("Boston", converted.Tables[0].Rows[0]["City"]);
            Assert.IsFalse(File.Exists(Path.Combine(folder, "Backup", "old.xml")), "the backups are left as they are");
        }

        [TestMethod()]
        public void PicturesNamedByEmailBecomeDisplayPictures()
        {
            // A second project on the same database and main table as the users project, so both
            // see the same accounts.
            TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES (4, 'People', 20, 'MqUsers', 'tblUser')");
            _session.OpenTrustedSession("Administrator", Path.Combine(_server, "Session.txt"), "TRUSTED_SESSION_KEY_PLACEHOLDER");
            VNProject people = _session.Projects.Get(VNProject.ProjTemplate.People);
            int student = Add(_users, Usr.Full_Name, "Kid", Usr.Email_1, "kid@school.org", Usr.Security_Type, (int)UserAccount.SecurityType.STUDENT);
            int teacher = Add(_users, Usr.Full_Name, "Teacher", Usr.Email_1, "teacher@school.org", Usr.Security_Type, (int)UserAccount.SecurityType.Teacher);
            // Pictures are read from this subfolder under the server location.
            string pictures = Path.Combine(_session.ServerLocation, "Configuration", "Data", "Import Files", "30", "Pictures");
            Directory.CreateDirectory(pictures);
            File.WriteAllText(Path.Combine(pictures, "kid@school.org.JPG"), "picture");
            File.WriteAllText(Path.Combine(pictures, "teacher@school.org.jpg"), "picture");
            // The upper-case extension is still matched, and the text file is ignored.
            File.WriteAllText(Path.Combine(pictures, "notes.txt"), "not a picture");

            new AttachmentImporter(people).ImportPictures();

            Assert.AreEqual("kid@school.org.JPG", _users.Records.GetRecord(student).GetFieldValueS(Usr.DisplayPic));
            // The picture is copied into the student's attachment upload folder.
            Assert.IsTrue(File.Exists(Path.Combine(new VNDtsAttachments(people, people.Fields.GetField(Usr.DisplayPic), student).UploadPath, "kid@school.org.JPG")));
            Assert.AreEqual("", _users.Records.GetRecord(teacher).GetFieldValueS(Usr.DisplayPic), "pictures are only found for parents and students");
        }
    
        [TestMethod()]
        public void PowerSchoolStaffExportIsImportedForTheRulesOrganization()
        {
            // The organization that imported staff should be assigned to, through the rule below.
            int district = _session.Organizations.Create(new UserAccountBase { Name = "District" }, "");
            int rule = Rule(ImportRule.ImportEntityType.User, "Unique ID");
            _config.Records.GetRecord(rule).UpdateField(CI.Organization, district);
            VNDataStore config = _config.DataStore(VNDataStore.DataStoreType.Records);
            int mapping = 0;
            // Maps columns to fields under mapping IDs 1 to 5, all attached to the first rule.
            foreach (var map in new[] { new { Column = "First Name", Field = Usr.First_Name }, new { Column = "Last Name", Field = Usr.Last_Name },
                new { Column = "Email 1", Field = Usr.Email_1 }, new { Column = "Groups", Field = Usr.Groups }, new { Column = "Category", Field = Usr.Category } })
            {
                config.ExecuteNonQuery("INSERT INTO [tblImp_MappingField] ([nMappingID], [nID], [nFieldID], [tExternalFieldName]) VALUES (@p0, @p1, @p2, @p3)", -1, ++mapping, rule, map.Field.ID, map.Column);
            }
            // A second rule, of a different source type, that imports staff only.
            Add(_config, CI.Name, "PowerSchool", CI.EntityType, (int)ImportRule.ImportEntityType.User, CI.SourceType, (int)ImportRule.SourceSystemType.PowerSchool,
                CI.Enabled, (int)YesNo.Values.Yes, CI.TypesToImport_PowerSchool, "Staff");

            // Row 102 has an inactive status, and two rows have no e-mail.
            new ExcelImporter(_session).ImportUsers(true, WriteFile("PSTeachersExport.csv", "TEACHERS.ID,TEACHERS.First_Name,TEACHERS.Last_Name,TEACHERS.Email_Addr,TEACHERS.SchoolID,TEACHERS.Status,TEACHERS.StaffStatus\n" +
                "101,Tom,Hall,tom@school.org,5,1,1\n102,Sue,Gone,sue@school.org,5,2,2\n103,Ann,Noor,,5,1,1\n104,Bob,Noor,,5,1,1\n"));

            // The unique column's value gets an "s" suffix to form the stored ID.
            UserAccount tom = _session.UserAccounts.FirstWithExternalID_PowerSchool("101s");
            Assert.IsNotNull(tom, "the rule's unique column with the staff suffix is the PowerSchool ID");
            Assert.AreEqual("Tom Hall", tom.Name);
            Assert.AreEqual(district, tom.DtsRecUser.GetFieldValueL(Usr.Organization));
            CollectionAssert.Contains(tom.Groups, "Teachers");
            Assert.AreEqual(3, tom.DtsRecUser.GetFieldValueL(Usr.Category), "staff position 1 is a teacher");
            Assert.IsNull(_session.UserAccounts.FirstWithEmail("sue@school.org"), "inactive staff is left out");
            // Rows with no e-mail are not merged, so each gets its own account.
            Assert.IsNotNull(_session.UserAccounts.FirstWithExternalID_PowerSchool("104s"), "staff without e-mail addresses are all kept");
        }
    }
}
