/*
 * Integration tests for CyneZo's data-store helpers, each run against a new SQL Server database
 * created through TestServer. They cover statement building and querying, choice tables, collation
 * updates, ID generation, views and service-login set-up. CreateDatabase runs before every test,
 * so each test starts from the definitions schema with only the rows it inserts itself. The
 * one-store collection is how the choice tables find the definitions store by its type.
 */
using System.Data;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Tests;

namespace CyneZo.Tests
{
    /// <summary>
    /// CyneZo's jobs against a fresh database of the SQL Server stand-in.
    /// </summary>
    [TestClass()]
    public class DataStoreTests
    {
        /// <summary>
        /// The definitions store; every table a test creates lives here.
        /// </summary>
        private VNDataStore _def;
        /// <summary>
        /// Holds only _def, which ChoiceTable reads to find the cenDef store.
        /// </summary>
        private VNDataStoreCollection _stores;

        [TestInitialize()]
        public void CreateDatabase()
        {
            // A new folder per test keeps databases from sharing tables or rows.
            string server = TestServer.NewFolder();
            _def = TestServer.Store(server, "MqDef", VNDataStore.DataStoreType.cenDef);
            _stores = new VNDataStoreCollection();
            _stores.Add(_def);
            // Applies the definitions schema that the choice-table and ID tests rely on.
            MqCenCore.ApplicationSetup.ApplyScript(_def, "Definitions.sql");
        }

        [TestMethod()]
        public void SelectBuiltBySQLStatementBuilderReturnsInsertedRowsTest()
        {
            _def.ExecuteNonQuery("CREATE TABLE [tblDts]([nID] [int] NOT NULL, [tName] [varchar](255) NULL, [dDue] [datetime] NULL)");
            // Due years 2024, 2025 and 2026 give one row on each side of the date filter below,
            // plus one more after it.
            foreach (var row in new[] { (1, "Printer", 2024), (2, "Laptop", 2025), (3, "Phone", 2026) })
            {
                SQLStatementBuilder insert = new SQLStatementBuilder();
                insert.Start_Insert("tblDts");
                insert.AddInsertField("nID", row.Item1);
                insert.AddInsertField("tName", row.Item2);
                insert.AddInsertField("dDue", new System.DateTime(row.Item3, 6, 1));
                insert.FinishInsert();
                _def.ExecuteNonQuery(insert);
            }

            SQLStatementBuilder select = new SQLStatementBuilder();
            select.Select("tblDts", new[] { "nID", "tName" });
            // The due-date filter keeps rows 2 and 3; both of their names contain "o", so the like
            // filter keeps them too. The descending sort then puts Phone (3) first and Laptop (2)
            // second.
            select.AddGTECondition("dDue", new System.DateTime(2025, 1, 1));
            select.AddLikeCondition("tName", "o", true);
            select.Sort("nID", OrderDirection.Descending);
            DataSet ds = _def.ExecuteQuery(select);

            Assert.AreEqual(2, ds.Tables[0].Rows.Count);
            Assert.AreEqual("Phone", VNDataRow.Get(ds.Tables[0].Rows[0], "tName"));
            Assert.AreEqual(2, VNDataRow.GetL(ds.Tables[0].Rows[1], "nID"));
            // GetRow returns the first row of the same query, which is Phone.
            Assert.AreEqual("Phone", _def.GetRow(select).Get("tName"));
        }

        [TestMethod()]
        public void ChoiceTableLifeTest()
        {
            // The two default choices are numbered 1 and 2 in the order given, so Green is 2.
            ChoiceTableDef colours = new ChoiceTableDef { ID = 7, SourceTableName = "tblColour", DSType = VNDataStore.DataStoreType.cenDef, Caption = "Colour", DefaultChoices = new[] { "Red", "Green" } };
            // Creates the source table and registers it in tblDtsFieldValueTables, which the next
            // assert checks.
            ChoiceTable created = ChoiceTable.CreateAndRegister(colours, _stores);

            Assert.IsTrue(VNSystemRelationshipObject.ExistsInDB("tblDtsFieldValueTables", "nDSType", (int)VNDataStore.DataStoreType.cenDef, "tSourceTableName", "tblColour", _def));
            Assert.AreEqual(2, created.GetID("Green"));
            // The next free ID after the two defaults is 3.
            int blue = created.AddChoiceToDB("Blue");
            Assert.AreEqual(3, blue);

            // A fresh instance reads from the database, which shows the new choice was stored and
            // not only cached.
            ChoiceTable read = new ChoiceTable("tblColour", VNDataStore.DataStoreType.cenDef, _stores);
            Assert.AreEqual("Blue", read.GetName(blue));
            // The name lookup ignores case, so "blue" finds Blue.
            Assert.AreEqual(blue, read.GetID("blue"));
            // Renames only while the stored name is still the given old name, Blue here.
            read.RenameChoiceIfOldName(blue, "Navy", "Blue");

            ChoiceTable renamed = new ChoiceTable("tblColour", VNDataStore.DataStoreType.cenDef, _stores);
            Assert.AreEqual("Navy", renamed.GetName(blue));
            // After the rename the old name no longer resolves, so the lookup returns ID_NotFound.
            Assert.AreEqual(ChoiceTable.ID_NotFound, renamed.GetID("Blue"));
            renamed.RemoveChoice(blue);

            // Read fresh again, so the removal is shown to be in the database; only the two
            // defaults remain.
            ChoiceTable removed = new ChoiceTable("tblColour", VNDataStore.DataStoreType.cenDef, _stores);
            Assert.IsFalse(removed.ValueExists(blue));
            Assert.AreEqual(2, removed.GetAllChoices().Count);
        }

        [TestMethod()]
        public void ChoiceFoundByNameInOtherCaseIsListedOnceTest()
        {
            ChoiceTableDef colours = new ChoiceTableDef { ID = 7, SourceTableName = "tblColour", DSType = VNDataStore.DataStoreType.cenDef, Caption = "Colour", DefaultChoices = new[] { "Red", "Yellow" } };
            ChoiceTable table = ChoiceTable.CreateAndRegister(colours, _stores);

            // Yellow is the second default, so its ID is 2.
            Assert.AreEqual("Yellow", table.GetName(2));
            Assert.AreEqual(2, table.GetID("yellow"));
            // Exactly two IDs after the lower-case lookup shows the lookup added no entry; the
            // list order expected is 2, then 1.
            CollectionAssert.AreEqual(new[] { 2, 1 }, table.GetAllChoices().ConvertAll(c => c.ID));
        }

        [TestMethod()]
        public void RemovedChoiceLeavesTheTablesCacheTest()
        {
            // Navy is the second default, so its ID is 2.
            ChoiceTableDef colours = new ChoiceTableDef { ID = 7, SourceTableName = "tblColour", DSType = VNDataStore.DataStoreType.cenDef, Caption = "Colour", DefaultChoices = new[] { "Red", "Navy" } };
            ChoiceTable table = ChoiceTable.CreateAndRegister(colours, _stores);
            Assert.AreEqual("Navy", table.GetName(2));

            // Uses the same instance that read the choice, so the asserts below check that
            // instance's own cache.
            table.RemoveChoice(2);

            // A missing ID gives an empty name, not an error.
            Assert.AreEqual("", table.GetName(2));
            Assert.IsFalse(table.ValueExists(2));
        }

        [TestMethod()]
        public void CollationKeepsTheColumnSizesAndWritesScriptsInSupportTest()
        {
            string install = TestServer.NewFolder();
            // GenerateScripts writes under this folder, so the test points it at a new folder it
            // can inspect afterwards.
            System.Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", install);
            // Both text columns start with a set collation so that the update has something to
            // change.
            _def.ExecuteNonQuery("CREATE TABLE [tblNote]([nID] [int] NOT NULL, [tText] [varchar](100) COLLATE Latin1_General_CS_AS NULL, [tWide] [nvarchar](40) COLLATE Latin1_General_CS_AS NULL)");
            try
            {
                SQLCollation.GenerateScripts(new System.Collections.Generic.List<VNDataStore> { _def });
                SQLCollation.UpdateColumns(new System.Collections.Generic.List<VNDataStore> { _def });
            }
            finally
            {
                // Cleared in finally so the folder setting cannot leak into later tests, even when
                // a call throws.
                System.Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", null);
            }

            // Ordering by name puts tText before tWide; nID is left out because it has no
            // collation.
            DataTable columns = _def.ExecuteQuery("SELECT c.name, c.max_length, c.collation_name FROM sys.columns c, sys.objects o WHERE c.object_id = o.object_id AND o.name = 'tblNote' AND c.name <> 'nID' ORDER BY c.name").Tables[0];
            Assert.AreEqual(100, VNDataRow.GetL(columns.Rows[0], "max_length"));
            // max_length counts bytes, so nvarchar(40) reads as 80; both sizes are the same as
            // before the collation change.
            Assert.AreEqual(80, VNDataRow.GetL(columns.Rows[1], "max_length"));
            // The column now uses the database's own collation.
            Assert.AreEqual(_def.Collation(), VNDataRow.Get(columns.Rows[0], "collation_name"));
            Assert.IsTrue(System.IO.File.Exists(System.IO.Path.Combine(install, "Tools", "Support", "CollationDropIndexes.sql")));
        }

        [TestMethod()]
        public void IDGeneratorGrowsThePoolOnceItsLastIDIsTakenTest()
        {
            _def.ExecuteNonQuery("CREATE TABLE [tblA]([nID] [int] NOT NULL)");
            IDGenerator.Add("tblA", _def);

            // After Add, IDs for tblA start at 10000 and rise by one per call.
            Assert.AreEqual(10000, IDGenerator.GetNextID("tblA", _def));
            Assert.AreEqual(10001, IDGenerator.GetNextID("tblA", _def));
            Assert.AreEqual(10002, IDGenerator.GetNextID("tblA", _def));
        }

        [TestMethod()]
        public void IDGeneratorNextMaxReadsTheHighestIDThroughADOTest()
        {
            _def.ExecuteNonQuery("CREATE TABLE [tblMailQueue]([nID] [int] NOT NULL, [tSubject] [varchar](255) NULL)");
            // The rows are inserted out of order, so the result must come from the highest value
            // and not from the last row.
            _def.ExecuteNonQuery("INSERT INTO [tblMailQueue]([nID], [tSubject]) VALUES (41, 'a'), (7, 'b'), (90, 'c')");
            // Excludes the row with ID 90, so the highest remaining ID is 41.
            SQLStatementBuilder where = new SQLStatementBuilder();
            where.AddNotEqualCondition("tSubject", "c");
            IDGeneratorParams nextMax = new IDGeneratorParams
            {
                NewIDMechanism = IDGeneratorParams.cenNewIDMechanism.cenGetNewID_NextMax,
                IDsTableName = "tblMailQueue",
                IDsFieldName = "nID",
                IDsFilterWhere = where
            };

            // NextMax returns the highest filtered ID plus one: 41 + 1 = 42.
            Assert.AreEqual(42, IDGenerator.GetNextID(nextMax, _def));
        }

        [TestMethod()]
        public void ViewCreatedFoundAndDeletedTest()
        {
            _def.ExecuteNonQuery("CREATE TABLE [tblDts]([nID] [int] NOT NULL, [tName] [varchar](255) NULL)");
            _def.ExecuteNonQuery("INSERT INTO [tblDts]([nID], [tName]) VALUES (1, 'a'), (2, 'b')");
            SQLViewMgr views = new SQLViewMgr(_def);

            // The view's filter keeps only row 2.
            views.Create("vLater", "SELECT [nID] FROM [tblDts] WHERE [nID] > 1");
            Assert.IsTrue(views.ExistsInDB("vLater"));
            // IfNullL turns the scalar into an int for the comparison.
            Assert.AreEqual(2, MqUtilsNET.MqCenUtils.IfNullL(_def.ExecuteScalar("SELECT [nID] FROM [dbo].[vLater]")));

            views.Delete("vLater");
            Assert.IsFalse(views.ExistsInDB("vLater"));
        }

        [TestMethod()]
        public void SQLServerManagerSetsUpTheServiceLoginTest()
        {
            // A separate new folder, so the login is created on a server that has none yet.
            string server = TestServer.NewFolder();
            SQLServerManager manager = new SQLServerManager(server);

            // The out message is passed as the assert text, so a failure shows why set-up failed.
            Assert.IsTrue(manager.InitializeForVZ("sa", "", out string msg), msg);
            VNDataStore asService = new VNDataStore(new DataStoreInfo { Location = server, Name = "MqDef", Username = "appservicelogin", Password = "<PASSWORD>", Provider = VNDataStore.DataStoreProvider.cenSQLServer });
            // Connecting as the new login shows that the set-up created it and gave it access to
            // MqDef.
            Assert.IsTrue(asService.TestConnection());

            // The login exists now, so a second set-up fails.
            Assert.IsFalse(manager.InitializeForVZ("sa", "", out msg));
        }
    }
}
