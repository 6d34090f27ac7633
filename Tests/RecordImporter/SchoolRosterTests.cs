/*
 * Tests the PowerSchool and OneRoster user imports by handing JSON to the importers' entity
 * classes and steps. Install opens a session with users and configuration projects and the
 * settings rows the importers read. Rule adds a users rule with its column mappings, Call invokes
 * the importers' private methods by reflection, and ImportPage pushes one page through table
 * building, the default category, the converter and the import. The first two tests build
 * districts and schools, then import staff and student pages. The third runs the whole OneRoster
 * connector against a local HTTP listener whose first school's students page fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities;
using Tests;
using CI = MqCenCore.ConfigurationItem.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace RecordImporter.Tests
{
    /// <summary>
    /// The PowerSchool and OneRoster imports on a fresh database of the SQL Server stand-in, offline:
    /// the JSON that the services answer is the test's, read with the importers' own classes, and
    /// each page goes through the importers' own steps (the districts and schools they add, the
    /// table of users, the data converter, the users import rule).
    /// </summary>
    [TestClass()]
    public class SchoolRosterTests
    {
        /// <summary>
        /// Opened fresh for each test by Install; every helper and importer works on this session.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// The configuration project, which holds the rules, their mappings in tblImp_MappingField
        /// and the settings rows.
        /// </summary>
        private VNProject _config;

        [TestInitialize()]
        public void Install()
        {
            // Each test gets its own server folder and install folder, so no rule, location or
            // account carries over from another test.
            string server = TestServer.NewFolder();
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(server, "install"));
            _session = TestServer.OpenSession(server, "(2, 'Users', 2, 'MqUsers', 'tblUser'), (3, 'Configuration', 3, 'MqConfig', NULL)");
            _config = _session.Projects.Get(VNProject.ProjTemplate.Configurations);
            // The settings records the importers read (what to import; the default organization).
            foreach (int settings in new[] { ConfigurationItem.RecordIDs.CONFIG_ITEM_FIRST, ConfigurationItem.RecordIDs.OtherServicesConfig_OneRoster })
            {
                // Only the ID is written, which is enough for the row to exist. The third test
                // updates the OneRoster settings row, so that row must already be present.
                _config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblDts] ([nID]) VALUES (@p0)", -1, settings);
            }
        }

        /// <summary>
        /// A users rule of the source, with its columns mapped to the fields (column, field, ...).
        /// </summary>
        private UserImportRule Rule(ImportRule.SourceSystemType source, params object[] columnsAndFields)
        {
            // The rule is named after the source enum's name, is enabled and is of the users
            // entity type.
            int rule = TestServer.Add(_config, CI.Name, source.ToString(), CI.EntityType, (int)ImportRule.ImportEntityType.User, CI.SourceType, (int)source, CI.Enabled, (int)YesNo.Values.Yes);
            // The arguments go in pairs: an even index is the source's column name and the next
            // one is its field. For example, ("id", ExternalID_PowerSchool, "name.first_name",
            // First_Name) inserts two mappings with nMappingID 1 and 3. An odd count runs past the
            // end of the array, and a field that is not a DeclaredDtsField fails the cast.
            for (int i = 0; i < columnsAndFields.Length; i += 2)
            {
                _config.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblImp_MappingField] ([nMappingID], [nID], [nFieldID], [tExternalFieldName]) VALUES (@p0, @p1, @p2, @p3)", -1,
                    i + 1, rule, ((DeclaredDtsField)columnsAndFields[i + 1]).ID, columnsAndFields[i]);
            }
            // The rule is loaded back from the database after its mappings are written, so its
            // definition includes them.
            return new UserImportRule(_session, ImportRuleCollection.Get(rule, _session));
        }

        private static object Call(object importer, string method, params object[] args)
        {
            // The method is looked up by name among the non-public instance methods. A name that
            // is not found gives a null method, and an exception thrown inside the method comes
            // out wrapped in a TargetInvocationException.
            return importer.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(importer, args);
        }

        /// <summary>
        /// One page of users as the importers take it: their table, the category for all, the data
        /// converter with the school's location, the import into the group.
        /// </summary>
        private void ImportPage<T>(UserImportRule rule, List<T> users, UserAccount.CategoryEnum category, string group, VNLocation school, PowerSchoolDataConverter converter)
        {
            // The rule is reset before each page, since one rule imports every page of a test.
            rule.Reset();
            // The mappings name nested properties by dotted paths such as name.first_name and
            // school_enrollment.grade_level, which is what ConvertPropertiesInLowerLevels is set
            // for.
            DataTable table = new ImportToDataTableConverter() { ConvertPropertiesInLowerLevels = true }.Convert(users, rule.ImpRuleDefinition);
            // The category default is set after the table is built and before conversion, so each
            // page takes its own category.
            rule.ImpRuleDefinition.AddDefaultValue(Usr.Category, ((int)category).ToString());
            // The converter gets the school for student pages; staff pages pass null.
            converter.ConvertAll(table, _session, rule.ImpRuleDefinition, school);
            // Every row of the page is imported into the one group given, and the list of accounts
            // passed in starts empty.
            rule.Import(table, new[] { group }, new List<UserAccountBase>());
        }

        [TestMethod()]
        public void PowerSchoolStudentsAndStaffBecomeAccountsOfTheirDistrictAndSchool()
        {
            // Both emails.work_email (staff) and contact_info.email (students) map to Email_1, so
            // each kind of user's address lands in the same field.
            UserImportRule rule = Rule(ImportRule.SourceSystemType.PowerSchool, "id", Usr.ExternalID_PowerSchool, "name.first_name", Usr.First_Name, "name.last_name", Usr.Last_Name,
                "emails.work_email", Usr.Email_1, "contact_info.email", Usr.Email_1, "school_enrollment.grade_level", Usr.Grade_Level, "demographics.gender", Usr.Gender);
            PowerSchoolImporter importer = new PowerSchoolImporter(rule, _session, "token");

            // AddDistrict returns the ID of the organization it adds for the district, which is
            // then found again by the district's uuid.
            int district = (int)Call(importer, "AddDistrict", JsonConvert.DeserializeObject<PowerSchool.PowerSchoolDistrictContainer>("{\"district\":{\"uuid\":\"d-1\",\"name\":\"Springfield District\"}}").district);
            Assert.AreEqual(district, _session.Organizations.FindWithExternalID_Powerschool("d-1")?.ID, "the district is an organization linked by its uuid");
            // The school JSON holds one object, not an array, under school. The container still
            // yields a collection, so Single takes the school out.
            PowerSchool.PowerSchoolSchoolDetail central = JsonConvert.DeserializeObject<PowerSchool.PowerSchoolSchoolContainer>(
                "{\"schools\":{\"school\":{\"id\":\"5\",\"name\":\"Central High\",\"addresses\":{\"physical\":{\"city\":\"Springfield\"}}}}}").schools.school.Single();
            VNLocation school = (VNLocation)Call(importer, "AddLocation", central);
            Assert.AreEqual("USA/Springfield/Central High", school.ResolveFullName());
            // A second AddLocation call with the same school returns the same location rather than
            // a new one.
            Assert.AreEqual(school.ID, ((VNLocation)Call(importer, "AddLocation", central)).ID, "the school is found again by its name");
            // A fresh importer adds a second school of the same city, so the shared city parent
            // cannot come from the first importer's fields.
            VNLocation west = (VNLocation)Call(new PowerSchoolImporter(rule, _session, "token"), "AddLocation", JsonConvert.DeserializeObject<PowerSchool.PowerSchoolSchoolContainer>(
                "{\"schools\":{\"school\":{\"id\":\"6\",\"name\":\"West High\",\"addresses\":{\"physical\":{\"city\":\"Springfield\"}}}}}").schools.school.Single());
            Assert.AreEqual(school.ParentID, west.ParentID, "a second school of the city goes under the same city");

            // The district default is set before both pages, so Ann and Tom both get the district
            // as their organization.
            rule.ImpRuleDefinition.AddDefaultValue(Usr.Organization, district.ToString());
            List<PowerSchool.PowerSchoolStudentDetail> students = JsonConvert.DeserializeObject<PowerSchool.PowerSchoolStudentContainer>("{\"students\":{\"student\":[{\"id\":\"2001\"," +
                "\"name\":{\"first_name\":\"Ann\",\"last_name\":\"Lee\"},\"demographics\":{\"gender\":\"F\"},\"school_enrollment\":{\"grade_level\":\"5\"},\"contact_info\":{\"email\":\"Ann@Springfield.org\"}}]}}").students.student;
            ImportPage(rule, students, UserAccount.CategoryEnum.CAT_STUDENT, UserGroup.BuiltinGroups.Students.Name, school, new PowerSchoolDataConverter());
            // Set after the students page, this default reaches only the staff page, whose
            // converter gets no school. Tom's location comes from this full name.
            rule.ImpRuleDefinition.AddDefaultValue(Usr.Location, PowerSchoolImporter.GetSchoolFullName(school));
            List<PowerSchool.PowerSchoolStaffDetail> staff = JsonConvert.DeserializeObject<PowerSchool.PowerSchoolStaffContainer>(
                "{\"staffs\":{\"staff\":{\"id\":\"101\",\"name\":{\"first_name\":\"Tom\",\"last_name\":\"Hall\"},\"emails\":{\"work_email\":\"Tom@Springfield.org\"}}}}").staffs.staff;
            ImportPage(rule, staff, UserAccount.CategoryEnum.CAT_STAFF, UserGroup.BuiltinGroups.Teachers.Name, null, new PowerSchoolDataConverter());

            UserAccount ann = _session.UserAccounts.FirstWithExternalID_PowerSchool("2001");
            Assert.AreEqual("Ann Lee", ann.Name);
            Assert.AreEqual("ann@springfield.org", ann.DtsRecUser.GetFieldValueS(Usr.Email_1));
            Assert.AreEqual("05", ann.DtsRecUser.GetFieldValueS(Usr.Grade_Level));
            Assert.AreEqual("Female", ann.DtsRecUser.GetFieldValueS(Usr.Gender));
            Assert.AreEqual(school.ID, ann.DtsRecUser.GetFieldValueL(Usr.Location));
            Assert.AreEqual(district, ann.DtsRecUser.GetFieldValueL(Usr.Organization));
            Assert.AreEqual(1, ann.DtsRecUser.GetFieldValueL(Usr.Category));
            CollectionAssert.Contains(ann.Groups, "Students");
            UserAccount tom = _session.UserAccounts.FirstWithExternalID_PowerSchool("101");
            Assert.AreEqual("Tom Hall", tom.Name);
            Assert.AreEqual(school.ID, tom.DtsRecUser.GetFieldValueL(Usr.Location), "the staff's school, from the full name of the Location default");
            Assert.AreEqual(district, tom.DtsRecUser.GetFieldValueL(Usr.Organization));
            Assert.AreEqual(3, tom.DtsRecUser.GetFieldValueL(Usr.Category), "the category of the Teachers group");
            CollectionAssert.Contains(tom.Groups, "Teachers");
        }

        [TestMethod()]
        public void OneRosterSchoolTeachersAndStudentsBecomeLocationsAndAccounts()
        {
            // OneRoster students carry their grades as an array rather than the mapped gradelevel
            // column. SetAdditionalInfo is run on the page before its import, and the account's
            // grade comes out "05" from the first of ["5","6"].
            UserImportRule rule = Rule(ImportRule.SourceSystemType.OneRoster, "sourcedId", Usr.ExternalID_OneRoster, "givenName", Usr.First_Name, "familyName", Usr.Last_Name,
                "email", Usr.Email_1, "gradelevel", Usr.Grade_Level);
            OneRosterImporter importer = new OneRosterImporter(rule, _session);

            OneRoster.OneRosterSchoolDetail north = JsonConvert.DeserializeObject<OneRoster.OneRosterSchoolContainer>(
                "{\"orgs\":[],\"schools\":[{\"sourcedId\":\"s1\",\"name\":\"North High\",\"metadata\":{\"ic_address\":{\"city\":\"Boston\"}}}]}").schools.Single();
            // The city comes from metadata.ic_address.city, which gives the location path
            // USA/Boston/North High.
            VNLocation school = (VNLocation)Call(importer, "AddLocation", north);
            Assert.AreEqual("USA/Boston/North High", school.ResolveFullName(), "the city from the school's address block");
            VNLocation south = (VNLocation)Call(new OneRosterImporter(rule, _session), "AddLocation", JsonConvert.DeserializeObject<OneRoster.OneRosterSchoolContainer>(
                "{\"orgs\":[],\"schools\":[{\"sourcedId\":\"s2\",\"name\":\"South High\",\"metadata\":{\"ic_address\":{\"city\":\"Boston\"}}}]}").schools.Single());
            Assert.AreEqual(school.ParentID, south.ParentID, "a second school of the city goes under the same city");

            // The teachers JSON has a single object under users, which the container also yields
            // as a list.
            List<OneRoster.OneRosterStaffDetail> teachers = JsonConvert.DeserializeObject<OneRoster.OneRosterStaffContainer>(
                "{\"users\":{\"sourcedId\":\"t1\",\"givenName\":\"Tom\",\"familyName\":\"Hall\",\"email\":\"Tom@North.org\",\"role\":\"teacher\"}}").users;
            // Teachers are imported with no school, which leaves their Location at 0.
            ImportPage(rule, teachers, UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STAFF, UserGroup.BuiltinGroups.Teachers.Name, null, new OneRosterDataConverter());
            // The same student page, with % replaced by a last name, is imported twice: first with
            // Lee, then with Ray.
            string page = "{\"users\":[{\"sourcedId\":\"st1\",\"givenName\":\"Ann\",\"familyName\":\"%\",\"email\":\"ann@north.org\",\"grades\":[\"5\",\"6\"]}]}";
            List<OneRoster.OneRosterStudentDetail> students = JsonConvert.DeserializeObject<OneRoster.OneRosterStudentContainer>(page.Replace("%", "Lee")).users;
            // Result blocks until SetAdditionalInfo finishes, and the call must report true for
            // the page.
            Assert.IsTrue(((Task<bool>)Call(importer, "SetAdditionalInfo", students)).Result);
            ImportPage(rule, students, UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STUDENT, UserGroup.BuiltinGroups.Students.Name, school, new OneRosterDataConverter());

            UserAccount tom = _session.UserAccounts.FirstWithExternalID_OneRoster("t1");
            Assert.AreEqual("tom@north.org", tom.DtsRecUser.GetFieldValueS(Usr.Email_1));
            CollectionAssert.Contains(tom.Groups, "Teachers");
            Assert.AreEqual(0, tom.DtsRecUser.GetFieldValueL(Usr.Location), "staff get no school");
            UserAccount ann = _session.UserAccounts.FirstWithExternalID_OneRoster("st1");
            Assert.AreEqual("Ann Lee", ann.Name);
            Assert.AreEqual(school.ID, ann.DtsRecUser.GetFieldValueL(Usr.Location));
            Assert.AreEqual("05", ann.DtsRecUser.GetFieldValueS(Usr.Grade_Level), "the first of the grades");
            Assert.AreEqual(1, ann.DtsRecUser.GetFieldValueL(Usr.Category));
            CollectionAssert.Contains(ann.Groups, "Students");

            students = JsonConvert.DeserializeObject<OneRoster.OneRosterStudentContainer>(page.Replace("%", "Ray")).users;
            ImportPage(rule, students, UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STUDENT, UserGroup.BuiltinGroups.Students.Name, school, new OneRosterDataConverter());
            // The page with Ray finds the account by its OneRoster ID st1 and changes its last
            // name instead of adding an account.
            Assert.AreEqual(ann.ID, _session.UserAccounts.FirstWithExternalID_OneRoster("st1").ID, "the account of the OneRoster ID is updated");
            Assert.AreEqual("Ray", _session.UserAccounts.Get(ann.ID).DtsRecUser.GetFieldValueS(Usr.Last_Name));
        }

        [TestMethod()]
        public void OneRosterStudentPageThatFailsIsAnErrorOfTheRun()
        {
            // A listener on port 0 gets a free port from the system, whose number is read and
            // released for the HttpListener's prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string service = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(service);
            listener.Start();
            // The token, a page of two schools, then empty pages as OneRoster 1.1 gives them (orgs, users
            // alone); the first school's students page fails.
            Task.Run(() =>
            {
                // The loop answers requests on a background task until the listener stops. At that
                // point GetContext throws, which ends the task.
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    // Answers by path. /token gives a token for 3600 seconds, and a path ending
                    // /s1/students gives null. Any other path that does not end in /schools gives
                    // an empty users list. /schools gives both schools at offset 0 and an empty
                    // orgs list at any other offset; a students page of s2, for example, gets
                    // {"users":[]}.
                    string answer = path == "/token" ? "{\"access_token\":\"t\",\"expires_in\":\"3600\"}" : path.EndsWith("/s1/students") ? null
                        : !path.EndsWith("/schools") ? "{\"users\":[]}" : context.Request.QueryString["offset"] == "0"
                        ? "{\"orgs\":[{\"sourcedId\":\"s1\",\"name\":\"North High\"},{\"sourcedId\":\"s2\",\"name\":\"South High\"}]}" : "{\"orgs\":[]}";
                    // A null answer becomes status 500 with an empty body; every other answer is
                    // sent with status 200.
                    context.Response.StatusCode = answer == null ? 500 : 200;
                    byte[] body = Encoding.UTF8.GetBytes(answer ?? "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                // The rule maps only sourcedId, and its record is fetched so its fields can point
                // it at the listener.
                DtsRecord rule = _config.Records.GetRecord(Rule(ImportRule.SourceSystemType.OneRoster, "sourcedId", Usr.ExternalID_OneRoster).ImpRuleDefinition.ID);
                rule.UpdateField(CI.ServiceURL, service + "v1p1/");
                rule.UpdateField(CI.TokenURL, service + "token");
                rule.UpdateField(CI.RunNow, (int)YesNo.Values.Yes);
                // The OneRoster settings row inserted in Install selects both students and staff
                // as the types to import.
                _session.Settings.GetRecord(ConfigurationItem.RecordIDs.OtherServicesConfig_OneRoster).UpdateField(CI.TypesToImport_OneRoster, "Students;Staff");

                new OneRosterConnector().ImportUsers(_session);

                // Only s1's students page fails, while s2's students and the staff pages answer
                // empty lists. The run therefore counts one error and still saves it on the rule.
                Assert.AreEqual(1, _config.Records.GetRecord(rule.ID).GetFieldValueL(CI.Total_Errors), "the school whose students were not read, alone, and the run saved");
            }
            finally
            {
                // Stopping in finally releases the port and ends the answering loop even when the
                // connector or an assertion throws.
                listener.Stop();
            }
        }
    }
}
