/*
 * Runs the JAMF importer twice against one rule and checks the assets it makes. The session gets
 * assets, users, configuration and hardware projects. A user "ann" and an enabled assets rule are
 * added, and a JSON file with two computers and one device is written to the rule's import-files
 * folder and listed in tblAttachments. Both runs pass true to SyncAll. Between the runs one asset
 * is marked as this program's own, and the second run must keep that asset's source and add no
 * duplicates.
 */
using System;
using System.IO;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Tests;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Res = MqCenCore.Asset.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace RecordImporter.Tests
{
    /// <summary>
    /// The JAMF import on a fresh database of the SQL Server stand-in, offline: a JAMF School rule
    /// with no service address reads its computers and mobile devices from the JSON file attached
    /// to it, as the importer does when the service gives nothing.
    /// </summary>
    [TestClass()]
    public class JAMFTests
    {
        /// <summary>
        /// Finds an asset by its ExternalID (the computer's udid or the device's UDID) in the
        /// assets project's tblDts and asserts exactly one row. A second run that added a copy
        /// therefore fails here, with the ID as the assertion's message.
        /// </summary>
        private static DtsRecord Asset(VNProject assets, string externalID)
        {
            int[] ids = assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [ExternalID] = @p0", externalID);
            Assert.AreEqual(1, ids.Length, externalID);
            return assets.Records.GetRecord(ids[0]);
        }

        [TestMethod()]
        public void ComputersAndDevicesOfTheRulesFileBecomeAssets()
        {
            string server = TestServer.NewFolder();
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(server, "install"));
            MqCensusSessionCore session = TestServer.OpenSession(server, "(1, 'Assets', 1, 'MqAssets', NULL), (2, 'Users', 2, 'MqUsers', 'tblUser'), (3, 'Configuration', 3, 'MqConfig', NULL), " +
                "(4, 'Hardware', 24, 'MqAssets', NULL)");
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.Configurations);
            VNProject assets = session.Projects.GetResourcesProject();
            int ann = TestServer.Add(session.Projects.GetUsersProject(), Usr.Full_Name, "Ann Lee", Usr.UserName, "ann");
            // The rule is enabled, of the assets entity type, and carries a user name and secret
            // key but no service address field.
            int rule = TestServer.Add(config, CI.Name, "JAMF School", CI.EntityType, (int)ImportRule.ImportEntityType.Assets, CI.SourceType, (int)ImportRule.SourceSystemType.JAMF_Pro,
                CI.Enabled, (int)YesNo.Values.Yes, CI.UserName, "api", CI.SecretKey, "key");
            // The attachment folder comes from the configuration project, the ImportFiles field's
            // GID and the rule's ID. The file has to sit there and also be listed in
            // tblAttachments, as the next statement does, under the same field ID and the
            // import-files category.
            string folder = VNDtsAttachments.Folder(config, CI.ImportFiles.GID, rule);
            Directory.CreateDirectory(folder);
            // Computers and devices have different shapes. Computers use udid, serial_number and
            // an optional username. Devices use UDID, serialNumber, a nested
            // networkInformation.WiFiMAC and a model object with a type.
            File.WriteAllText(Path.Combine(folder, "jamf.json"), "{\"computers\":[{\"id\":1,\"name\":\"Lab iMac\",\"udid\":\"C-1\",\"serial_number\":\"SNC1\",\"managed\":true,\"model\":\"iMac 24-inch\"}," +
                "{\"id\":2,\"name\":\"Ann's MacBook\",\"udid\":\"C-2\",\"serial_number\":\"SNC2\",\"managed\":true,\"model\":\"MacBook Air (M2)\",\"username\":\"ann\"}]," +
                "\"devices\":[{\"UDID\":\"D-1\",\"name\":\"Cart iPad 7\",\"serialNumber\":\"SND1\",\"networkInformation\":{\"WiFiMAC\":\"aa:bb:cc:dd:ee:ff\"},\"model\":{\"name\":\"iPad (9th generation)\",\"identifier\":\"iPad12,1\",\"type\":\"iPad\"}}]}");
            config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblAttachments] ([nCompositeID], [nID], [nFieldID], [nCategory], [tAttachments], [dCreated]) VALUES (1, @p0, @p1, @p2, 'jamf.json', @p3)", -1,
                rule, CI.ImportFiles.ID, VNAttachment.CATEGORY_IMPORT_FILES, DateTime.Now);

            new JAMFImporter(session).SyncAll(true);

            Assert.AreEqual("Desktop;Mobile Phone", config.Records.GetRecord(rule).GetFieldValueS(CI.EntitiesToSynchronize), "a forced run synchronizes computers and mobile devices");
            DtsRecord macBook = Asset(assets, "C-2");
            Assert.AreEqual("Ann's MacBook", macBook.GetFieldValueS(Res.Name));
            Assert.AreEqual("SNC2", macBook.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual(18, macBook.GetFieldValueL(Res.AssetType), "a MacBook's type");
            // Ann's MacBook carries username "ann", the UserName given to the account added above,
            // so the asset is allocated to that account.
            Assert.AreEqual(ann, macBook.GetFieldValueL(Res.Allocated_To_Person), "the user found by the JAMF user name");
            Assert.AreEqual(1, Asset(assets, "C-1").GetFieldValueL(Res.AssetType));
            DtsRecord iPad = Asset(assets, "D-1");
            Assert.AreEqual("Cart iPad 7", iPad.GetFieldValueS(Res.Name));
            Assert.AreEqual("SND1", iPad.GetFieldValueS(Res.SerialNumber));
            Assert.AreEqual("aa:bb:cc:dd:ee:ff", iPad.GetFieldValueS(Res.MAC_Address));
            Assert.AreEqual(AssetBase.AssetTypes.Tablet, iPad.GetFieldValueL(Res.AssetType));
            // IntegrationSource holds the ID of the rule record that brought the asset in.
            Assert.AreEqual(rule, iPad.GetFieldValueL(Res.IntegrationSource));

            // Marking D-1 with the VZ_ASSET source and Source_Name 'Kept' before the second run
            // checks that the importer leaves such an asset's source as it is.
            assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [tblDts] SET [Source_Type] = @p0, [Source_Name] = 'Kept' WHERE [ExternalID] = 'D-1'", -1,
                (int)Enums.ImportSource.VZ_ASSET);
            new JAMFImporter(session).SyncAll(true);
            Assert.AreEqual("Kept", Asset(assets, "D-1").GetFieldValueS(Res.Source_Name), "an asset whose main source is this program keeps its source");
            // Three assets (C-1, C-2 and D-1) after two runs means the second run updated the rows
            // it found instead of adding new ones. IfNullL turns the scalar count into a long.
            Assert.AreEqual(3, MqCenUtils.IfNullL(assets.ExecuteScalar("SELECT COUNT(*) FROM [tblDts] WHERE [nUsageType] = " + (int)MqCenCore.Asset.UsageEnum.Asset)), "the second run finds the assets by their UDID");
        }
    }
}
