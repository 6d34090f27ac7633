/*
 * Exercises the record endpoints of ServiceCoreController and the add-assets setting of
 * ConfigurationController through MvcCall. Rows are written straight into the project stores, and
 * the caller's token comes from LogOn. The tests cover: lookup by ID, by match key and by partial
 * key; reading chosen fields; adding, updating and deleting records; decrypting a stored value;
 * and a list whose layout is absent.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using ServiceCensusCore.Controllers;

namespace ServiceCensusCore.Tests
{
    public partial class WebApiTests
    {
        /// <summary>
        /// The body's Data member is itself JSON held as a string, so it is parsed twice. This
        /// throws when Data is missing or null.
        /// </summary>
        private static JObject Data(MvcCall call)
        {
            return JObject.Parse((string)JObject.Parse(call.Body)["Data"]);
        }

        [TestMethod()]
        public void RecordsFoundByKeyAndReadTest()
        {
            // Both serial numbers share the SN- prefix, which is what makes the partial match
            // below ambiguous.
            Store("MqAssets").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Name], [nUsageType], [SerialNumber], [Status]) VALUES (5, 'Laptop 5', 1, 'SN-5', 2), (6, 'Laptop 6', 1, 'SN-6', 2)");
            string token = LogOn("ann");

            JObject byID = Data(MvcCall.Run(new ServiceCoreController(), "Get", query: "project=Assets", id: "5", token: token));
            Assert.AreEqual("Laptop 5", (string)byID["Name"]);
            // The match key is a serial number, not an ID or a name, and it still resolves to
            // record 6.
            JObject bySerial = Data(MvcCall.Run(new ServiceCoreController(), "FindFirstUserInput", query: "project=Assets&matchKey=SN-6", token: token));
            Assert.AreEqual(6, (int)bySerial["ID"]);
            // With AllowPartialMatch the prefix SN- fits both records, so the answer carries a
            // MultipleMatchesFound error code instead of a record.
            JObject partial = JObject.Parse(MvcCall.Run(new ServiceCoreController(), "FindFirst", "POST", query: "project=Assets",
                json: "{\"MatchKey\":\"SN-\",\"AllowPartialMatch\":true}", token: token).Body);
            Assert.AreEqual(ErrorId.MultipleMatchesFound, (ErrorId)(int)partial["ErrorCodes"][0]["ErrorId"]);
            // Data is compared as a whole compact JSON string, so both the field order
            // (SerialNumber, then Status) and the formatting have to match.
            Assert.AreEqual("{\"SerialNumber\":\"SN-5\",\"Status\":2}", (string)JObject.Parse(MvcCall.Run(new ServiceCoreController(), "GetFieldValues", "POST",
                query: "project=Assets", id: "5", json: "{\"FieldsToGet\":[12,10]}", token: token).Body)["Data"]);

            // The same Get without a token yields no Data.
            Assert.IsNull((string)JObject.Parse(MvcCall.Run(new ServiceCoreController(), "Get", query: "project=Assets", id: "5").Body)["Data"]);
        }

        [TestMethod()]
        public void RecordAddedUpdatedAndDeletedTest()
        {
            string token = LogOn("ann");
            // FieldValues is a semicolon-separated list of fieldID=value pairs, and the body of
            // the answer is the new record's ID.
            int id = int.Parse(MvcCall.Run(new ServiceCoreController(), "Add", "POST", query: "project=Users", json: "{\"FieldValues\":\"16=Ann Smith;17=ann\"}", token: token).Body);
            Assert.AreEqual("Ann Smith", Store("MqUsers").ExecuteScalar("SELECT [Full_Name] FROM [tblUser] WHERE [nID] = @p0", id));
            Assert.AreEqual("0", MvcCall.Run(new ServiceCoreController(), "Add", "POST", query: "project=Users",
                json: "{\"FieldValues\":\"16=Ann Smith;17=ann\",\"AddIfNoOpenRecord\":true}", token: token).Body);

            Store("MqAssets").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Name], [nUsageType]) VALUES (7, 'Phone', 1)");
            // The project here is given by number (2, which the tests also use for Assets)
            // together with a list of record IDs.
            JObject updated = JObject.Parse(MvcCall.Run(new ServiceCoreController(), "UpdateFields", "POST", json: "{\"ProjectID\":2,\"FieldValues\":\"12=SN-7\",\"RecordIDs\":[7]}", token: token).Body);
            Assert.IsTrue((bool)updated["Result"]);
            Assert.AreEqual("SN-7", Store("MqAssets").ExecuteScalar("SELECT [SerialNumber] FROM [tblDts] WHERE [nID] = 7"));
            // The update also sets tShowInSummary to -1; the next test checks the same for a
            // record of another project.
            Assert.AreEqual("-1", Store("MqAssets").ExecuteScalar("SELECT [tShowInSummary] FROM [tblDts] WHERE [nID] = 7"));

            // DeleteBatch names the project by text rather than by ID, and afterwards tblUser must
            // be empty.
            JObject deleted = JObject.Parse(MvcCall.Run(new ServiceCoreController(), "DeleteBatch", "POST", json: "{\"Project\":\"Users\",\"RecordIDs\":[" + id + "]}", token: token).Body);
            Assert.IsTrue((bool)deleted["Result"]);
            Assert.AreEqual(0, MqCenUtils.IfNullL(Store("MqUsers").ExecuteScalar("SELECT COUNT(*) FROM [tblUser]")));
        }

        [TestMethod()]
        public void FirstUpdateOfARecordOfAnyProjectIsSavedTest()
        {
            // The record is inserted straight into tblUser, so the UpdateFields call below is its
            // first update through the API.
            Store("MqUsers").ExecuteNonQuery("INSERT INTO [tblUser] ([nID], [Full_Name]) VALUES (8, 'Bob')");
            string token = LogOn("ann");

            JObject updated = JObject.Parse(MvcCall.Run(new ServiceCoreController(), "UpdateFields", "POST", json: "{\"ProjectID\":1,\"FieldValues\":\"31=555-0100\",\"RecordIDs\":[8]}", token: token).Body);
            Assert.IsTrue((bool)updated["Result"]);
            Assert.AreEqual("555-0100", Store("MqUsers").ExecuteScalar("SELECT [Phone_1] FROM [tblUser] WHERE [nID] = 8"));
            Assert.AreEqual("-1", Store("MqUsers").ExecuteScalar("SELECT [tShowInSummary] FROM [tblUser] WHERE [nID] = 8"));
        }

        [TestMethod()]
        public void ListWithoutItsLayoutHasTheIDColumnTest()
        {
            // Only record 5 has nUsageType 1, so the saved query's WHERE clause keeps record 6 out
            // of the list.
            Store("MqAssets").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Name], [nUsageType]) VALUES (5, 'Laptop 5', 1), (6, 'Laptop', 2)");
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblSystemCustomQueries] ([nID], [nProjectID], [tName], [tWhere]) VALUES (1, 2, 'Assets', '[nUsageType] = 1')");
            // The caller is passed as a bearer identity along with the token.
            ClaimsPrincipal caller = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "ann") }, "Bearer"));

            // No layout 7 is inserted, and the answer holds only the ID column of the one matching
            // record.
            Assert.AreEqual("[{\"ID\":5}]", MvcCall.Run(new ServiceCoreController(), "GetList", query: "project=Assets&QueryID=1&LayoutID=7", token: LogOn("ann"), user: caller).Body);
        }

        [TestMethod()]
        public void ProtectedValueReadFromTheProjectByIDOrNameTest()
        {
            // The stored value is the random IV followed by the AES ciphertext, Base64-encoded,
            // under a key that is the SHA-256 hash of the passphrase. GetPData has to undo exactly
            // this layout using the same passphrase.
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("the key"));
                byte[] pin = Encoding.UTF8.GetBytes("PIN 1234");
                string stored = Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(pin, 0, pin.Length)).ToArray());
                Store("MqAssets").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Name], [SerialNumber]) VALUES (8, 'Safe', @p0)", -1, stored);
            }
            string token = LogOn("ann");

            // The project is given once by ID and once by name, and both forms must decrypt the
            // same field.
            foreach (string project in new[] { "2", "Assets" })
            {
                JObject read = JObject.Parse(MvcCall.Run(new ServiceCoreController(), "GetPData", "POST", token: token,
                    json: "{\"ProjectIDOrName\":\"" + project + "\",\"RecordID\":8,\"FieldsToGet\":[12],\"Key\":\"the key\"}").Body);
                Assert.AreEqual("PIN 1234", (string)read["Data"], project);
            }
        }

        [TestMethod()]
        public void AddAssetsSettingReadAndSavedTest()
        {
            // The configurations project is registered before StartProgram runs, so the program
            // start sees it.
            Store("MqDef").ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tMainDataTable]) VALUES (4, 'Configurations', 3, 'MqConfig', NULL)");
            MvcApplication.StartProgram();
            // AddAssetsFields holds the selected fields as captions in text.
            Store("MqConfig").ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Name], [AddAssetsFields]) VALUES (32, 'Add assets', 'Asset Tag')");
            string token = LogOn("ann");

            JObject settings = JObject.Parse(MvcCall.Run(new ConfigurationController(), "Get", id: "32", token: token).Body);
            CollectionAssert.AreEqual(new[] { "Asset Tag" }, ((JArray)settings["SelectedPossibleFields"]).Select(f => (string)f["Caption"]).ToArray());
            Assert.IsTrue(((JArray)settings["AllPossibleUniqueFields"]).Any(f => (string)f["Caption"] == "Serial Number"));

            // Save posts the selected and unique field lists. Reading the setting again shows both
            // were stored, in the order posted.
            JObject saved = JObject.Parse(MvcCall.Run(new ConfigurationController(), "Save", "POST", id: "32", token: token,
                json: "{\"SelectedPossibleFields\":[{\"ID\":2,\"Caption\":\"Name\"},{\"ID\":12,\"Caption\":\"Serial Number\"}],\"AllPossibleUniqueFields\":[{\"ID\":2,\"Caption\":\"Name\"},{\"ID\":12,\"Caption\":\"Serial Number\"}],\"SelectedUniqueFields\":[{\"ID\":12,\"Caption\":\"Serial Number\"}]}").Body);
            Assert.IsTrue((bool)saved["Result"]);
            settings = JObject.Parse(MvcCall.Run(new ConfigurationController(), "Get", id: "32", token: token).Body);
            CollectionAssert.AreEqual(new[] { "Name", "Serial Number" }, ((JArray)settings["SelectedPossibleFields"]).Select(f => (string)f["Caption"]).ToArray());
            CollectionAssert.AreEqual(new[] { "Serial Number" }, ((JArray)settings["SelectedUniqueFields"]).Select(f => (string)f["Caption"]).ToArray());
        }
    }
}
