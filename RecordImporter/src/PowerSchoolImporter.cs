/*
 * Pulls district, school, staff and student records from a PowerSchool web API and feeds them into
 * the local import rule as user accounts. Import drives a full run: it resolves the district to an
 * organization ID, imports district-level staff, then pages through schools, finds or creates each
 * school's location and imports that school's staff and students page by page. Each page of JSON
 * is deserialized, flattened into a DataTable, given default Organization, Category and, for
 * staff, Location values, passed through PowerSchoolDataConverter and handed to the rule's Import.
 * Student tables can gain extension fields fetched per student, driven by mapped field names that
 * begin with "EXT.". The instance caches one HttpClient and the extension list;
 * TestPowerSchoolExtensions and GetStudentCount only log what they fetch and close the session at
 * their end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MqUtilsNET;
using MqCenCore;
using CyneZo;
using System.Threading.Tasks;
using System.Data;
using Newtonsoft.Json;
using static RecordImporter.Entities.PowerSchool;

namespace RecordImporter
{
    /// <summary>
    /// Holds per-run state, namely the cached client, the cached extension list and the running
    /// totals, so one instance serves one import run against one ServiceURL and token.
    /// </summary>
    public class PowerSchoolImporter
    {
        /// <summary>
        /// Session used for organization, location, settings and project lookups; the two
        /// diagnostic methods close it when they finish.
        /// </summary>
        private readonly MqCenCore.MqCensusSessionCore _session;
		/// <summary>
		/// Supplies ServiceURL, field mappings and default values, and performs the actual import;
		/// every HTTP method reaches it through GetHttpClient.
		/// </summary>
		private readonly UserImportRule _importRule;
		/// <summary>
		/// Sent as a Bearer token on every request once the shared client is built.
		/// </summary>
		private readonly string _authToken = "";
		/// <summary>
		/// Comma-joined extension table names, computed once by GetExtensionsFromMappings and
		/// returned from the cache on every later call.
		/// </summary>
		private string _extensions = "";
		/// <summary>
		/// Running total added to by each ImportStudents call and logged once at the end of Import.
		/// </summary>
		private int _totalStudents;
        /// <summary>
        /// Running total added to by each ImportStaff call, covering district staff and every
        /// school's staff.
        /// </summary>
        private int _totalStaff;
        /// <summary>
        /// Set only by the three-argument constructor; the session-only constructor leaves it null.
        /// </summary>
        public PowerSchoolLocations PowerSchoolLocations { get; private set; }
        /// <summary>
        /// Set after the first GetExtensionsFromMappings call so the mappings are scanned only once
        /// per instance, even when the scan found nothing.
        /// </summary>
        private bool _extensionsRetreived;
        /// <summary>
        /// Mapped external field names with this prefix take the form EXT.table.field; the second
        /// segment names the extension table and the third the field inside it.
        /// </summary>
        private const string EXTENSION_PREFIX = "EXT.";

        public const string EMAIL = "Email 1";

        /// <summary>
        /// This constructor is the one the import and the diagnostic paths need, because
        /// GetHttpClient reads ServiceURL from the rule and the token set here.
        /// </summary>
        public PowerSchoolImporter(UserImportRule importRule, MqCenCore.MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
            PowerSchoolLocations = new PowerSchoolLocations(session);
        }

        /// <summary>
        /// Sets only the session, so _importRule and the token stay unset; callers using this
        /// constructor must not call any method that builds the HTTP client or reads the rule.
        /// </summary>
        public PowerSchoolImporter(MqCenCore.MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Samples the API without importing: reads the district, then the first page of five
        /// schools, then the first ten students of each school with expansions, and runs them
        /// through the converter and extension filler before logging each row's mapped values.
        /// </summary>
        public async Task TestPowerSchoolExtensions()
        {
            var client = GetHttpClient();
            // Initializes the rule before default values are added below, matching the order
            // Import uses.
            _importRule.ImpRuleDefinition.InitializeImport(false);
            var strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
            // The relative path resolves against the client's BaseAddress; a failed status skips
            // everything and goes straight to closing the session.
            var response = await client.GetAsync(strQuery).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var districtString = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                // A JSON body of null deserializes to null, which the check below treats as no
                // district.
                var districts = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                if (districts != null)
                {
                    var district = districts.district;
                    // Only page one with five schools is read, enough for a sample rather than a
                    // full pass.
                    strQuery = "ws/v1/district/school?pagesize=5&page=1";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                        var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schools != null)
                        {
                            // A null school list is how an empty result is read, both here and in
                            // Import's paging loop.
                            if (schools.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                foreach (var school in schools.schools.school)
                                {
                                    // Page size 10 and page 1 give at most ten students per school
                                    // for the sample.
                                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        var studentString =await response.Content.ReadAsStringAsync();
										MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
                                        var studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                        if (studentContainer != null)
                                        {
                                            var students = studentContainer.students.student;
                                            if (students == null)
                                            {
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                                            }
                                            else
                                            {
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
                                                var converter = new ImportToDataTableConverter();
                                                // Set before Convert so that nested expansion
                                                // objects in each student are included when building
                                                // columns.
                                                converter.ConvertPropertiesInLowerLevels = true;
                                                var students2 = converter.Convert(students, _importRule.ImpRuleDefinition);
                                                if (district != null)
                                                {
                                                    // Here the Organization default is the district's
                                                    // name, whereas ImportStudents and ImportStaff pass
                                                    // the numeric district ID as a string.
                                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
                                                }
                                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)(UserAccount.CategoryEnum.CAT_STUDENT)).ToString());
                                                // Runs before ConvertAll so extension columns exist
                                                // and are filled when the converter and the log
                                                // below see the table.
                                                await AddExtensionData(students2, UserAccount.CategoryEnum.CAT_STUDENT);
                                                var psc = new PowerSchoolDataConverter();
                                                psc.ConvertAll(students2,_session, _importRule.ImpRuleDefinition);
                                                // Field captions come from the project under the
                                                // PROJ_SBI template, so the log shows captions as
                                                // that project names them.
                                                LogTestDetails(students2, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.PROJ_SBI));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached after any non-throwing path, including failed requests; an exception above
            // skips it.
            _session.CloseSession();
        }

        /// <summary>
        /// Counts students per school, optionally narrowed by conditionsQuery, and logs one warning
        /// listing each school's count and the district total; nothing is imported.
        /// </summary>
        public async Task GetStudentCount(string conditionsQuery)
        {
            var logResults = "";
            var districtCount = 0;
            var client = GetHttpClient();
            var strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
            var response = await client.GetAsync(strQuery).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var districtString = await response.Content.ReadAsStringAsync();
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                var districts = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                if (districts != null)
                {
                    var district = districts.district;
                    // Only the first page of up to 100 schools is read, unlike Import, which pages
                    // through all schools.
                    strQuery = "ws/v1/district/school?pagesize=100&page=1";
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                        var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schools != null)
                        {
                            if (schools.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                // Numbers the schools from 1 in the log output.
                                var schoolCount = 0;
                                foreach (var school in schools.schools.school)
                                {
                                    var countPerSchool = 0;
                                    var intCurrentPage = 0;
                                    var boolMoreRecords = true;
                                    schoolCount += 1;
                                    MqEventLog.LogInformation("Getting Students for " + school.name);
                                    // Paging ends when a successful response carries a null
                                    // student list. A failed page is logged and ends the paging
                                    // for this school.
                                    while (boolMoreRecords)
                                    {
                                        intCurrentPage += 1;
                                        // Pages of 100 continue until an empty page: a school with
                                        // 250 matching students yields pages of 100, 100 and 50,
                                        // then page 4 returns a null list, leaving countPerSchool
                                        // at 250.
                                        strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
                                        if (!string.IsNullOrEmpty(conditionsQuery))
                                        {
                                            // The conditions string is appended as given, with no
                                            // encoding, to the q parameter.
                                            strQuery += "&q=" + conditionsQuery;
                                        }
                                        
                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                        response = await client.GetAsync(strQuery).ConfigureAwait(false);
                                        if (response.IsSuccessStatusCode)
                                        {
                                            var studentString =await response.Content.ReadAsStringAsync();
                                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
                                            var studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                            if (studentContainer != null)
                                            {
                                                var students = studentContainer.students.student;
                                                if (students == null)
                                                {
                                                    boolMoreRecords = false;
                                                }
                                                else
                                                {
                                                    countPerSchool += students.Count;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            MqEventLog.LogError(response.StatusCode.ToString());
                                            boolMoreRecords = false;
                                        }
                                    }

                                    // Produces lines such as "3) Central High = 250", one per
                                    // school, joined by CRLF.
                                    logResults +=  schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
                                    districtCount += countPerSchool;
                                }
                            }
                        }
                        // Logged whenever the school request succeeded, even with no schools, in
                        // which case the list is empty and the total is 0.
                        MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
                    }
                }
            }
            // Closes the session whether or not the district and school requests succeeded, unless
            // an exception was thrown.
            _session.CloseSession();
        }

        /// <summary>
        /// Logs each row as a numbered block listing only the columns that have a mapped field,
        /// written as column (caption-fieldID) = value; columns without a mapping, or a null
        /// mapping list, produce empty blocks.
        /// </summary>
        private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
        {
            var count = 1;
            foreach (DataRow row in dataTable.Rows)
            {
                var logString = "";
                foreach(DataColumn colItem in row.Table.Columns)
                {
                    var colName = colItem.ColumnName;
                    if(mappedFields != null)
                    {
                        // Matches column to mapping ignoring case; when several mappings share a
                        // name, the first one is used.
                        var mappedField = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
                        if(mappedField != null)
                        {
                            // Falls back to the bare field ID when the project has no such field,
                            // so the label is never empty.
                            var fieldName = mappedField.FieldID.ToString();
                            if(usersProject.Fields.Exists(mappedField.FieldID))
                            {
                                // For a field with caption Grade Level and ID 1234 the label
                                // becomes "Grade Level-1234".
                                fieldName = usersProject.Fields.GetField(mappedField.FieldID).Caption + "-" + mappedField.FieldID;
                            }
                            logString += colName + " (" + fieldName + ") = " + CyneZo.VNDataRow.Get(row, colName) + "\r\n";
                        }
                    }
                }
                // Numbering starts at 1 and follows row order in the table.
                MqEventLog.LogInformation("student " + count + "\r\n" + logString);
                count += 1;
            }
        }

        /// <summary>
        /// Full run: district, district staff, then each page of schools with their location, staff
        /// and students, and finally FinalizeImport. Any exception ends the run and is logged, not
        /// rethrown, so the awaiting caller always completes normally.
        /// </summary>
        public async Task Import()
        {
            try
            {
                // Check the current filter for the PowerSchool Importer and see if they want to import students and/or staff
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff");
                // Building the client first also fixes BaseAddress and headers for every later
                // request in this run.
                var client = GetHttpClient();                
                // Initialization must come before AddDistrict and the per-school imports, which
                // add default values and import into this rule.
                _importRule.ImpRuleDefinition.InitializeImport(false);
                // Both stay null when the district request fails or returns null, and AddDistrict
                // then returns 0.
                PowerSchoolDistrictDetail district = null;
                PowerSchoolDistrictContainer districts = null;
                var strQuery = "ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery);
                var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var districtString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                    districts = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districts != null)
                    {
                       district = districts.district;
                    }
                }
                // May return 0; the per-school imports then skip the Organization default, since
                // they check for a positive ID.
                var districtID = AddDistrict(district);
                // Assigned even when districtID is 0, so the rule always has an Organization
                // object for this run.
                _importRule.ImpRuleDefinition.Organization = new OrganizationAccount(this._session,districtID);
                // ShouldImport treats CAT_STAFF and CAT_ADMIN the same, so this check and the
                // per-school one below give the same answer.
                if(ShouldImport(UserAccount.CategoryEnum.CAT_STAFF))
                {
                    // Passing a null school makes ImportStaff query school ID "0" and log the
                    // result as the district office, with no Location default.
                    await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
                }
                else
                {
                    MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to");
                }


                // Now get all the schools
                var intCurrentPage = 0;
                var boolMoreRecords = true;
                // Paging ends on a successful page with a null school list, or on the first failed
                // request; a null container leaves the flag unchanged and the next page is
                // requested.
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    // Example: 230 schools take pages 1, 2 and 3 with 100, 100 and 30 schools, and
                    // page 4 returns a null list that stops the loop.
                    strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                        var schools = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schools != null)
                        {
                            if (schools.schools.school == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schools.schools.school.Count + "schools");
                                // Add the schools (if not already there)
                                foreach (var school in schools.schools.school)
                                {
                                    // Can return null when the school isn't found and has no
                                    // physical address, or when creating it failed; staff then get
                                    // no Location default and students receive a null location.
                                    var schoolLocation = AddLocation(school);
                                    if (ShouldImport(UserAccount.CategoryEnum.CAT_ADMIN))
                                    {
                                        // Staff for each school are imported before its students,
                                        // and each import call resets the rule.
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                    }
                                    if (ShouldImport(UserAccount.CategoryEnum.CAT_STUDENT))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                    }                                    
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogError(response.StatusCode.ToString());
                        boolMoreRecords = false;
                    }
                }

                // Reached only when no exception was thrown; schools whose pages failed are simply
                // not included.
                _importRule.ImpRuleDefinition.FinalizeImport(1);
                MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Resolves the district to an organization ID in this order: by PowerSchool UUID, then by
        /// name, then the default organization on the first configuration record, and only if all
        /// give no positive ID, by creating a new organization. Returns 0 for a null district or on
        /// an exception.
        /// </summary>
        private int AddDistrict(PowerSchoolDistrictDetail district)
        {
            var districtID = 0;
            try
            {
                if (district != null)
                {
                    var organizationCollection = new OrganizationCollection(_session);
                    // The UUID lookup is skipped when the UUID is empty, falling through to the
                    // name lookup.
                    if (!String.IsNullOrEmpty(district.uuid))
                    {
                        var organization = organizationCollection.FindWithExternalID_Powerschool(district.uuid);
                        if (organization != null)
                        {
                            districtID = organization.ID;
                        }
                    }
                    // Reached only when the UUID gave no match, so an organization found by UUID
                    // wins over one with the same name.
                    if (districtID <= 0)
                    {
                        // When the name isn't found but a default organization is configured, that
                        // default is used and nothing is created; for example, a default of 7
                        // returns 7.
                        if (organizationCollection.Exists(district.name))
                        {
                            districtID = organizationCollection.Get(district.name).ID;
                        }
                        else
                        {
                            var defaultDistrict = new ConfigurationItem(_session);
                            // The ID must be set before DtsRecord is read so that the first
                            // configuration record is loaded.
                            defaultDistrict.ID = (int)ConfigurationItem.RecordIDs.CONFIG_ITEM_FIRST;
                            var defaultDistrictID = defaultDistrict.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                            if (defaultDistrictID > 0)
                            {
                                districtID = defaultDistrictID;
                            }
                        }
                        if (districtID <= 0)
                        {
                            // The new organization stores the UUID, so later runs find it at the
                            // first step.
                            var organization = new UserAccountBase();
                            organization.ExternalID_PowerSchool = district.uuid;
                            organization.Name = district.name;
                            // Create returns the new ID, which becomes the result.
                            districtID = organizationCollection.Create(organization, "Created from PowerSchool");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return districtID;
        }

        /// <summary>
        /// Looks up the school by name at the top level first. When nothing is found and a physical
        /// address exists, it finds or adds a country, a city under it and adds the school under the city. Each
        /// Add returns the parent ID for the next step. Returns null on error or when the final Add
        /// gives no positive ID.
        /// </summary>
        private VNLocation AddLocation(PowerSchoolSchoolDetail school)
        {
            VNLocation location = null;
            try
            {
                // The users project's Location field is what the lookups below match against, so
                // school, city and country names are looked up in that field's context.
                var locationField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name);
                // A null parent means the name is looked up at the top level; a match here returns
                // at once and no country or city is touched.
                var foundLocation = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locationField, false, true);           
                if (foundLocation == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    // Without a physical address no city is known, so nothing is created and the
                    // result stays null.
                    if (school.addresses != null && school.addresses.physical != null)
                    {
                        // Every created school sits under this one country, whatever the address
                        // says.
                        var defaultCountry = DefaultCountry();

                        // Create the Country first
                        var locCountry = new VNLocation(_session);
                        locCountry.ShortName = defaultCountry;
                        locCountry.Level = VNLocation.LevelEnum.LEVEL_COUNTRY;
                        locCountry.Status = Role.Status.ACTIVE;
                        locCountry.SetParentID(0);
                        // The lookup gets a fresh location object as its argument rather than
                        // locCountry; locCountry is only added when nothing is found.
                        var foundCountry = _session.Locations.FindMatchOrCreateInLevel(defaultCountry, new VNLocation(_session), locationField, false, true);
                        // Either the found country's ID or the ID from adding locCountry, which
                        // then becomes the city's parent.
                        var countryID = foundCountry != null ? foundCountry.ID : locCountry.Add();

                        // Create the City next
                        var locCity = new VNLocation(_session);
                        locCity.ShortName = school.addresses.physical.city;
                        locCity.Level = VNLocation.LevelEnum.LEVEL_CITY;
                        locCity.Country = defaultCountry;
                        locCity.Status = Role.Status.ACTIVE;
                        locCity.SetParentID(countryID);
                        // The city is looked up only under a found country; when the country was
                        // just added, a new city is added every time.
                        var foundCity = foundCountry != null ? _session.Locations.FindMatchOrCreateInLevel(school.addresses.physical.city, foundCountry, locationField, false, true) : null;
                        // The found or new city ID becomes the school's parent.
                        var cityID = foundCity != null ? foundCity.ID : locCity.Add();

                        // Create the location finally
                        var locItem = new VNLocation(_session);
                        locItem.ShortName = school.name;
                        locItem.Level = VNLocation.LevelEnum.LEVEL_LOCATION;
                        locItem.Country = defaultCountry;
                        locItem.City = school.addresses.physical.city;
                        locItem.Status = Role.Status.ACTIVE;
                        // The school is always added here, since the top-level lookup above found
                        // no match.
                        locItem.SetParentID(cityID);

                        // A non-positive ID leaves the result null, and the caller continues
                        // without a location.
                        var locID = locItem.Add();
                        if (locID > 0)
                        {
                            // Reloads by ID so the returned object comes from the session's
                            // location collection.
                            location = _session.Locations.Get(locID);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + foundLocation.ID);
                    location = foundLocation;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return location;
        }

		/// <summary>
		/// Used as the country short name and as the Country value of created cities and schools.
		/// </summary>
		public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages through one school's students with an enroll_status filter and expansions, and
        /// imports each page into the Students group. Failed requests end the paging, and errors
        /// are logged without stopping Import's school loop.
        /// </summary>
        private async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {

                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students");
                // The rule is reset at the start of every school, so state from the previous
                // school's staff or students doesn't carry over.
                _importRule.Reset();
                var client = GetHttpClient();
                var studentCount = 0;
                var intCurrentPage = 0;
                var boolMoreRecords = true;
                MqEventLog.LogInformation("Getting Students for " + school.name);
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    // Example: page 3 requests students 201 to 300 of this school, 100 per page.
                    var strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                    var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var studentString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
                        var studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                        if (studentContainer != null)
                        {
                            var students = studentContainer.students.student;
                            if (students == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students");
                                // Set to this page's count, so after each page it reflects only
                                // that page, not the school's total.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                                var converter = new ImportToDataTableConverter();
                                converter.ConvertPropertiesInLowerLevels = true;
                                var dataTable = converter.Convert(students, _importRule.ImpRuleDefinition);
                                // The Organization default is the district ID as a string, and it
                                // is added only when the district resolved to a positive ID.
                                if (districtID > 0)
                                {
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)(UserAccount.CategoryEnum.CAT_STUDENT)).ToString());
                                // Must run before ConvertAll and Import so the extension columns
                                // exist and hold values when they are converted and imported.
                                await AddExtensionData(dataTable, UserAccount.CategoryEnum.CAT_STUDENT);
                                var psc = new PowerSchoolDataConverter();
                                // Students get the school location through the converter, while
                                // staff get theirs through a Location default value.
                                psc.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);
                                var importedUsers = new List<UserAccountBase>();
                                // Imports this page into the built-in Students group before the
                                // next page is requested, so pages are imported one at a time.
                                _importRule.Import(dataTable, new[]{UserGroup.BuiltinGroups.Students.Name}, importedUsers);
                                studentCount += students.Count;
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogError(response.StatusCode.ToString());
                        boolMoreRecords = false;
                    }
                }
                // Called on the parameter, which Import passes as the same rule definition; it
                // runs after paging ends, including after a failed page.
                importRule.SetLastRunData(1);

                // Added only when the method reaches this point; an exception skips the total for
                // this school.
                _totalStudents += studentCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents found " + studentCount + " students at " + school.name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Pages through the staff of one school, or of the district when school is null, and
        /// imports each page into the Teachers group with the staff category.
        /// </summary>
        private async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {

                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff");
                _importRule.Reset();
                var client = GetHttpClient();
                var staffCount = 0;
                var intCurrentPage = 0;
                var boolMoreRecords = true;
                // School ID "0" is what Import's null-school call queries for district staff.
                var schoolID = "0";
                var schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.id;
	                schoolName = school.name;
                }
                MqEventLog.LogInformation("Getting Staff for " + schoolName);
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    // Example: page 2 asks for staff 101 to 200 of the school, with address,
                    // email, phone and school affiliation expansions.
                    var strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff strQuery=" + strQuery);
                    var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var staffString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff staffString=" + staffString);
                        var staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
                        if (staffContainer != null)
                        {
                            var staffs = staffContainer.staffs.staff;
                            if (staffs == null)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff got" + staffs.Count + "staffs");
                                // Overwritten on each page, like the student path.
                                _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                                var converter = new ImportToDataTableConverter();
                                converter.ConvertPropertiesInLowerLevels = true;
                                var staff2 = converter.Convert(staffs, _importRule.ImpRuleDefinition);
                                if (districtID > 0)
                                {
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                }
                                // Only school staff get a Location default; district staff have a
                                // null location and skip it.
                                if (schoolLocation != null)
                                {
                                    // The value is the location's resolved full name, not its ID.
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
                                }
                                // The category stays CAT_STAFF for school staff too, even though
                                // Import checked CAT_ADMIN before calling.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)(UserAccount.CategoryEnum.CAT_STAFF)).ToString());
                                var psc = new PowerSchoolDataConverter();
                                // No location is passed here, unlike ImportStudents, because the
                                // Location default above carries it.
                                psc.ConvertAll(staff2, _session, _importRule.ImpRuleDefinition);
                                var importedUsers = new List<UserAccountBase>();
                                // Imports this page into the built-in Teachers group.
                                _importRule.Import(staff2, new[]{UserGroup.BuiltinGroups.Teachers.Name}, importedUsers);
                                staffCount += staffs.Count;
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogError(response.StatusCode.ToString());
                        boolMoreRecords = false;
                    }
                }
                importRule.SetLastRunData(1);

                // Sums district staff and every school's staff into one total.
                _totalStaff += staffCount;
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff found " + staffCount + " staff at " + schoolName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Adds extension columns to a student table and fills each row by calling the API once per
        /// student, awaited one after another; other categories are left unchanged. For example, a
        /// page of 100 students with numeric IDs causes up to 100 extra requests.
        /// </summary>
        private async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
        {
            try
            {
                var extensions = "";
                if (type == UserAccount.CategoryEnum.CAT_STUDENT)
                {
                    // Cached after the first call, so every page of every school uses the same
                    // list.
                    extensions = GetExtensionsFromMappings();
                    MqEventLog.LogInformation("AddExtensionData extensions=" + extensions);
                    if (!string.IsNullOrEmpty(extensions))
                    {
                        // Columns are added before the rows are filled, because assigning row
                        // values by column name needs the column to exist.
                        AddExtensionMappingColumnsToTable(dataTable);
                        
                        var mappedFields = this._importRule.ImpRuleDefinition.MappedFields;
                        // Extensions can be fetched only when the PowerSchool external ID is
                        // mapped; without that mapping the new columns stay empty.
                        var mappedID = mappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID);
                        if(mappedID != null)
                        {
	                        foreach (DataRow row in dataTable.Rows)
	                        {
		                        // Reads the external ID through the column that mapping names;
		                        // rows with an empty or non-numeric ID are skipped.
		                        var externalID = row[mappedID.ExternalFieldName].IfNull();
		                        if(externalID != "" && externalID.IsNumeric())
		                        {
			                        // An exception from the loop ends processing of the remaining
			                        // rows of this table and is logged below.
			                        await FillStudentExtensions((externalID).IfNullL(), row, extensions);
		                        }
	                        }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Collects the distinct, non-empty table names from mapped fields of the form
        /// EXT.table.field and joins them with commas. For example, EXT.u_a.x, EXT.u_a.y and
        /// EXT.u_b.z give "u_a,u_b". The result is cached on the first call, even when empty.
        /// </summary>
        private string GetExtensionsFromMappings()
        {
            var extensions = "";
            try
            {
                if (!_extensionsRetreived)
                {
                    var finalList = new List<string>();
                    foreach (var item in _importRule.ImpRuleDefinition.MappedFields)
                    {
                        if (item.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                        {
                            var extName = "";
                            // Splitting on dots: "EXT.u_a.x" gives EXT, u_a and x, so the table
                            // name is the second part.
                            var parts = item.ExternalFieldName.Split('.');
                            if (parts.Length >= 2)
                            {
                                extName = parts[1];
                                // Skips an empty table name, as in "EXT..x", and repeats of a name
                                // already added.
                                if (!string.IsNullOrEmpty(extName) && !finalList.Exists(x => x == extName))
                                {
                                    MqEventLog.LogInformation("Adding extension " + extName);
                                    finalList.Add(extName);
                                }
                            }
                        }
                    }
                    // With no matching mappings the result stays an empty string, which callers
                    // treat as nothing to fetch.
                    if (finalList.Count > 0)
                    {
                        extensions = String.Join(",", finalList);
                    }
                    // Written together with the flag, so later calls return this value without
                    // scanning again.
                    _extensions = extensions;
                    _extensionsRetreived = true;
                }
                MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Returns the cached value, which stays empty if the first scan threw before it was
            // set.
            return _extensions;
        }

        /// <summary>
        /// Adds one string column per EXT. mapping, named by the full mapped name, so
        /// FillStudentExtensions can assign values by that name; existing columns are left as they
        /// are, so repeated calls don't add duplicates.
        /// </summary>
        private void AddExtensionMappingColumnsToTable(DataTable dataTable)
        {
            try
            {
                foreach (var item in this._importRule.ImpRuleDefinition.MappedFields)
                {
                    if (item.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                    {
                        if (!dataTable.Columns.Contains(item.ExternalFieldName))
                        {
                            MqEventLog.LogInformation("Adding extension column " + item.ExternalFieldName);
                            var column = new DataColumn(item.ExternalFieldName);
                            column.DataType = typeof(string);
                            dataTable.Columns.Add(column);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Fetches one student with the given extension tables and copies values into the row's
        /// EXT. columns when both table and field names match a mapping. Any failure, whether HTTP,
        /// missing parts or an exception, leaves the row's extension columns unchanged.
        /// </summary>
        private async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
        {
            try
            {
                var client = GetHttpClient();
                // Example: student 4521 with extensions "u_a,u_b" requests
                // ws/v1/student/4521?extensions=u_a,u_b.
                var strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;
                MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery);
                var response = await client.GetAsync(strQuery).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var studentString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("studentStringWithExtensions=" + studentString);
                    var student = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentString);
                    if (student != null)
                    {
                        // Each level of the extension data must be present; a missing level ends
                        // the method without touching the row.
                        if (student.student._extension_data != null)
                        {
                            if (student.student._extension_data._table_extension != null)
                            {
                                if (student.student._extension_data._table_extension._field != null)
                                {
                                    foreach (var item in _importRule.ImpRuleDefinition.MappedFields)
                                    {
                                        if (item.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                                        {
                                            var parts = item.ExternalFieldName.Split('.');
                                            // Mappings with fewer than three parts, such as
                                            // EXT.u_a, are skipped here although they still
                                            // produce a column and a table name.
                                            if (parts.Length >= 3)
                                            {
                                                // Only the single table extension in the response is
                                                // compared; names must match exactly, including
                                                // case.
                                                if (string.Compare(parts[1], student.student._extension_data._table_extension.name) == 0)
                                                {
                                                    foreach (var field in student.student._extension_data._table_extension._field)
                                                    {
                                                        if (string.Compare(parts[2], field.name) == 0)
                                                        {
                                                            // For example, mapping EXT.u_a.bus with a response
                                                            // field bus = "12" sets that column to "12".
                                                            row[item.ExternalFieldName] = field.value;
                                                            MqEventLog.LogInformation("Setting field " + item.ExternalFieldName + " to " + field.value + " for student " + studentID);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


		/// <summary>
		/// Reads the multi-choice TypesToImport setting on the first configuration record:
		/// "Students" enables CAT_STUDENT, and "Staff" enables both CAT_STAFF and CAT_ADMIN. Any
		/// other category, a missing value or an exception gives false, so that part of the import
		/// is skipped.
		/// </summary>
		private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            var shouldImport = false;

            try
            {
                var config = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.CONFIG_ITEM_FIRST);
                var mcValues = config.GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
                if (mcValues != null)
                {
                    if (type == UserAccount.CategoryEnum.CAT_STUDENT)
                    {
                        // Contains checks for the exact stored value text, so only a value of
                        // exactly "Students" enables student import.
                        if (mcValues.Values.Contains("Students"))
                        {
                            shouldImport = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.CAT_ADMIN || type == UserAccount.CategoryEnum.CAT_STAFF)
                    {
                        if (mcValues.Values.Contains("Staff"))
                        {
                            shouldImport = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return shouldImport;
        }

        /// <summary>
        /// Built once by GetHttpClient and shared by every request this instance makes.
        /// </summary>
        private HttpClient _httpClient;

        /// <summary>
        /// Returns the cached client when there is one, so BaseAddress and headers are fixed by the
        /// first call; a later change to ServiceURL or the token isn't picked up.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            if (_httpClient != null)
            {
                return _httpClient;
            }
            HttpClient client = new HttpClient();
            // Relative paths such as "ws/v1/district" resolve against ServiceURL by standard URI
            // rules, so a base whose path lacks a trailing slash loses its last segment. One
            // client is built per instance and shared by every later call.
            client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);
            // Clears any default Accept value before asking for JSON only.
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Added without header validation, so the token text is sent exactly as given after
            // "Bearer ".
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", String.Format("Bearer {0}", _authToken));
            _httpClient = client;
            return client;
        }

        /// <summary>
        /// Returns the identifying name of a school, resolved from the school location's path.
        /// </summary>
        /// <param name="schoolLoc"></param>
        /// <returns></returns>
        public static string GetSchoolFullName(VNLocation schoolLoc)
        {
            var fullName = "";
            // A null location yields an empty string instead of throwing.
            if(schoolLoc != null)
            {
                fullName = schoolLoc.ResolveFullName(3);
            }
            return fullName;
        }
    }
}
