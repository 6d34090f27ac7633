/*
 * Pulls schools, staff and students from a roster web API and feeds them into the census import
 * rule. Import pages through schools 100 at a time. For each school it resolves or builds a
 * location, then, if the types-to-import setting allows, pages that school's active teachers and
 * students and turns each page into a DataTable that the rule imports into the Teachers or
 * Students group. Every API call first goes through GetHttpClient, which keeps one shared client
 * and fetches a client-credentials token when none is held or the stored expiry is under three
 * minutes away. Most methods log and swallow their own exceptions, so failures surface as null
 * results, false flags or error counts instead of thrown exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using MqRulesNET;
using Newtonsoft.Json;
using static RecordImporter.Entities.OneRoster;
using CyneZo;
using ImportRule = MqCenCore.ImportRule;
using Task = System.Threading.Tasks.Task;

namespace RecordImporter
{
    /// <summary>
    /// Holds one bearer token and its expiry, set on the one HTTP client this importer keeps.
    /// </summary>
    public class OneRosterImporter
    {
        /// <summary>
        /// Empty means no token has been obtained yet, and GetHttpClient treats that as a reason to
        /// fetch one.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Local time when the token lapses, where MinValue forces a refresh. It is only set when
        /// the token response carries a positive expires_in, so a token without one leaves MinValue
        /// in place and every GetHttpClient call fetches a new token.
        /// </summary>
        private DateTime _tokenExp = DateTime.MinValue;
        private MqCenCore.MqCensusSessionCore _session;
        /// <summary>
        /// Its definition supplies the token URL, service URL and credentials, and it receives
        /// every converted page. It is Reset at the start of each school's staff and student
        /// import.
        /// </summary>
        private UserImportRule _importRule;
        /// <summary>
        /// Running totals summed across all schools and logged at the end of Import. They count
        /// records received in pages, not rows the import rule accepted.
        /// </summary>
        private int _totalStudents = 0;
        private int _totalStaff = 0;
        /// <summary>
        /// Created lazily by GetHttpClient. Its base address is read from ServiceURL only once, so
        /// later changes to the rule's ServiceURL do not reach this instance.
        /// </summary>
        private HttpClient _client;
        
        /// <summary>
        /// Only stores its arguments; no network call happens until Import runs.
        /// </summary>
        public OneRosterImporter(UserImportRule importRule, MqCenCore.MqCensusSessionCore session)
        {
            _session = session;
            _importRule = importRule;
        }

        /// <summary>
        /// Waits up to 180000 ms (three minutes) for the token request, then turns expires_in
        /// seconds into an absolute expiry. For example, "3600" sets _tokenExp to one hour from
        /// now.
        /// </summary>
        private async Task<OneRosterOAuth> GetToken()
        {
            try
            {
                string authToken = "";
                
                var task = GetAuthenticationToken(_importRule.ImpRuleDefinition);
                if (task.Wait(180000))
                {
                    if (task != null)
                    {
                        // If GetAuthenticationToken returned null, reading access_token throws,
                        // the catch below logs it, and the method returns null.
                        authToken = task.Result.access_token;
                        string expires = task.Result.expires_in;
                        // Only a value that IfNullL turns into a positive number moves the expiry;
                        // otherwise the previous _tokenExp is kept.
                        if (MqCenUtils.IfNullL(expires) > 0)
                        {
                            _tokenExp = DateTime.Now.AddSeconds(MqCenUtils.IfNullL(expires));
                        }
                        MqEventLog.LogInformation("authToken received");
                    }
                }

                // The result is read whether or not the wait above finished in time.
                return task.Result;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return null;
        }
        
        /// <summary>
        /// Posts a client-credentials grant to TokenURL using HTTP Basic auth and deserializes the
        /// JSON reply. The URL comes from the field's rule definition, while the ID and secret come
        /// from the rule passed in; GetToken passes that same definition.
        /// </summary>
        private async Task<OneRosterOAuth> GetAuthenticationToken(MqCenCore.ImportRule rule)
        {
            try
            {
                string strResponse = "";
                
                string strURL = _importRule.ImpRuleDefinition.TokenURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;
                // The secret is left out of this log line.
                MqEventLog.LogInformation("strURL=" + strURL + "; strClientID=" + strClientID);

                // For example, ID "abc" and secret "xyz" become "abc:xyz", which is base64-encoded
                // from UTF-8 to "YWJjOnh5eg==" and sent as "Basic YWJjOnh5eg==".
                var credentials = string.Format("{0}:{1}", strClientID, strClientSecret);
                var encodedCredentials = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(credentials));

                // A separate client just for the token call, so the Basic header never lands on
                // the shared data client.
                var tokenClient = new HttpClient
                {
                    BaseAddress = new Uri(strURL)
                };

                tokenClient.DefaultRequestHeaders.TryAddWithoutValidation(
                    "Authorization", string.Format("Basic {0}", encodedCredentials));
                // The empty relative URI makes the POST go to the BaseAddress itself.
                var request = new HttpRequestMessage(HttpMethod.Post, "");
                // Form body that asks for the read-only roster scope.
                string strRequest =
                    "grant_type=client_credentials&scope=https://purl.imsglobal.org/spec/or/v1p1/scope/roster.readonly";

                request.Content =
                    new StringContent(strRequest,
                        Encoding.UTF8, "application/x-www-form-urlencoded");

                HttpResponseMessage response = await tokenClient.SendAsync(request)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // On a non-success status the body stays empty, and that empty string is what gets
                // deserialized; the status itself is not logged here.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }

                return JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return null;
        }

        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff");
                    
                // This may fetch the first token before InitializeImport runs.
                var client = await GetHttpClient();
                string strQuery = "";
                // Called once for the whole run, before any school. The per-school Reset happens
                // inside ImportStaff and ImportStudents.
                _importRule.ImpRuleDefinition.InitializeImport(false);

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                // The loop ends only when a page has neither orgs nor schools. A non-success
                // status throws to the catch below, which skips FinalizeImport and the totals log,
                // while schools already processed stay imported.
                while (boolMoreRecords)
                {
                    // Offsets go 0, 100, 200 and so on, matching the page limit of 100.
                    strQuery = "schools?limit=100&offset=" + intCurrentOffset;
                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    if (response.IsSuccessStatusCode)
                    {
                        var schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("schoolsString=" + schoolsString);

                        var t = JsonConvert.DeserializeObject<RecordImporter.Entities.OneRoster.OneRosterSchoolContainer>(schoolsString);
                        // A null deserialization result skips the page body, but the offset still
                        // advances and the next page is requested.
                        if (t != null)
                        {
                            //Depending on the number or records in the school
                            //container we could have a tag of schools OR orgs plus the tag
                            //of the other one will be an empty array."
                            //So, just grab the orgs if they exist
                            var schools = t.orgs;
                            if (schools == null || schools.Count == 0)
                            {
                                schools = t.schools;
                            }

                            //no more records
                            if (schools == null || schools.Count == 0)
                            {
                                // The continue goes straight back to the while test, which now
                                // fails, so the offset is not bumped.
                                boolMoreRecords = false;
                                continue;
                            }

                            MqEventLog.LogInformation("Got " + schools.Count + " orgs (schools)");
                            foreach (var school in schools)
                            {
                                // May be null. Staff ignore it anyway, and students then get a
                                // null location passed to the converter.
                                MqCenCore.VNLocation schoolLocation = AddLocation(school);

                                // Staff are imported before students for each school. ShouldImport
                                // re-reads the setting on every call, so each school checks it
                                // again.
                                if (ShouldImport(UserAccount.CategoryEnum.ACCOUNT_CATEGORY_TEACHER))
                                {
                                    await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                }

                                if (ShouldImport(UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STUDENT))
                                {
                                    await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                }
                            }
                        }
                    }
                    else
                    {
                        // The status code name becomes the exception message, which the outer
                        // catch logs.
                        throw new Exception(response.StatusCode.ToString());
                    }
                        
                    // The offset advances by the page size regardless of how many records came
                    // back. A short page therefore still leads to one more request, and that empty
                    // page ends the loop.
                    intCurrentOffset += 100;
                }


                // Reached only when paging over schools finishes without an exception.
                _importRule.ImpRuleDefinition.FinalizeImport(1);

                MqEventLog.LogInformation(
                    "Total students found=" + _totalStudents + " and staff=" + _totalStaff);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Tries to match the school by name first. If there is no match and metadata exists, it
        /// finds or adds a country, a city under it and adds the school under the city, linked by the
        /// IDs. Returns null when there is no metadata, when the school add gives no positive ID,
        /// or on error.
        /// </summary>
        private VNLocation AddLocation(OneRosterSchoolDetail school)
        {
            VNLocation retLocation = null;
            
            try
            {
                // The user project's Location field is the field context that every lookup below
                // matches against.
                var locationField = _session.Projects.GetUsersProject().Fields
                    .GetField(UserAccount.DtsFields.Location);
                
                MqEventLog.LogInformation("looking for location " + school.name);
                
                //Find it
                VNLocation location = _session.Locations.FindMatchOrCreateInLevel(school.name, null, locationField,
                    false, true);

                // A null result means no location matched the school name, so a country, city and
                // school chain is built from the metadata.
                if (location == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    //Create it
                    //We are creating a country, state, city, school
                    //This seems like the only sane way to do this

                    if (school.metadata != null)
                    {
                        var country = DefaultCountry();

                        // Built with parent 0, but only added if the country lookup on the next
                        // line finds nothing.
                        VNLocation countryLoc = new VNLocation(_session) { ShortName = country, Level = VNLocation.LevelEnum.LEVEL_COUNTRY, Status = Role.Status.Active };
                        countryLoc.SetParentID(0);
                        VNLocation foundCountry = _session.Locations.FindMatchOrCreateInLevel(country, new VNLocation(_session), locationField, false, true);
                        // Either the existing country's ID or the ID that Add returns for the new
                        // row.
                        int countryid = foundCountry != null ? foundCountry.ID : countryLoc.Add();

                        string strCity = school.metadata.city;
                        // Falls back to ic_address.city when metadata.city is null or empty. If
                        // ic_address itself is null, the exception is caught below and the method
                        // returns null.
                        if (string.IsNullOrEmpty(strCity))
                        {
                            strCity = school.metadata.ic_address.city;
                        }
                        VNLocation cityLoc = new VNLocation(_session) { ShortName = strCity, Level = VNLocation.LevelEnum.LEVEL_CITY, Country = country, Status = Role.Status.Active };
                        cityLoc.SetParentID(countryid);
                        // The city is only searched under a country that already existed. When the
                        // country was just added, a new city row is always added.
                        VNLocation foundCity = foundCountry != null ? _session.Locations.FindMatchOrCreateInLevel(strCity, foundCountry, locationField, false, true) : null;
                        int cityid = foundCity != null ? foundCity.ID : cityLoc.Add();

                        VNLocation schoolLoc = new VNLocation(_session) { ShortName = school.name, Level = VNLocation.LevelEnum.LEVEL_LOCATION_UNASSIGNED, Country = country, City = strCity, Status = Role.Status.Active };
                        schoolLoc.SetParentID(cityid);
                        // The school row is always added under cityid, because the name lookup at
                        // the start already failed to find it.
                        int locationid = schoolLoc.Add();

                        // A non-positive ID from Add leaves retLocation null.
                        if (locationid > 0)
                        {
                            retLocation = _session.Locations.Get(locationid);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + location.ID);
                    retLocation = location;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retLocation;
        }

        /// <summary>
        /// Reads the multi-choice types-to-import setting on every call. "Students" enables the
        /// student category, and "Staff" enables both teacher and staff; any other category, a null
        /// setting or an exception gives false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool boolResult = false;
            try
            {
                MultiChoiceValues types =
                    _session.Settings.GetRecord(ConfigurationItem.RecordIDs.OtherServicesConfig_OneRoster)
                        .GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);

                if (types != null)
                {
                    if (type == UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STUDENT)
                    {
                        // Matches the literal label, so a stored value with different wording or
                        // case would not enable the import.
                        if (types.Values.Contains("Students"))
                        {
                            boolResult = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.ACCOUNT_CATEGORY_TEACHER || type == UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STAFF)
                    {
                        if (types.Values.Contains("Staff"))
                        {
                            boolResult = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return boolResult;
        }

        /// <summary>
        /// The fixed country name used for every country row this importer creates, and as Country
        /// on the city and school rows under it.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Resets the rule for each school, then pages active students 100 at a time. Each page is
        /// enriched, converted, defaulted to the student category and imported into the Students
        /// group. A failed page ends the school's paging and counts as an error of the run.
        /// </summary>
        private async Task ImportStudents(OneRosterSchoolDetail school, MqCenCore.ImportRule importRule, VNLocation schoolLocation)
        {
            MqEventLog.LogInformation("Getting Students");
            
            try
            {
                _importRule.Reset();
                
                var client = await GetHttpClient();
                string strQuery = "";

                int intTotalImported = 0;

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                //loop until we get all the results

                MqEventLog.LogInformation("Getting Students for " + school.name);

                while (boolMoreRecords)
                {
                    // Pages only the active students of this school by its sourcedId; the filter
                    // expression is URL-encoded before it is appended.
                    strQuery = "schools/" + school.sourcedId + "/students?limit=100&offset=" + intCurrentOffset + "&filter=" +
                               MqCenUtils.URLEncode("status='active'");
                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    if (response.IsSuccessStatusCode)
                    {
                        var studentString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString=" + studentString);

                        var t = JsonConvert.DeserializeObject<RecordImporter.Entities.OneRoster.OneRosterStudentContainer>(studentString);
                        if (t != null)
                        {
                            //Depending on the number or records in the school
                            //container we could have a tag of students OR users plus the tag
                            //of the other one will be an empty array."
                            //So, just grab the users if they exist
                            var students = t.users;
                            if (students == null || students.Count == 0)
                            {
                                students = t.students;
                            }

                            //no more records
                            if (students == null || students.Count == 0)
                            {
                                boolMoreRecords = false;
                                continue;
                            }

                            MqEventLog.LogInformation("Got " + students.Count + " students");

                            //This is slow, but users info far more than they should be. 
                            //We are gonna have to do two passes at the list to import. 
                            //This will have to do.

                            await SetAdditionalInfo(students);
                            
                            // Set to this page's count and overwritten on each page, not
                            // accumulated across pages.
                            _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                            // Uses the custom converter from LoadCustomConverter, which the staff
                            // path does not use, with nested property conversion switched on.
                            DataTable dt = new ImportToDataTableConverter()
                            {
                                ConvertPropertiesInLowerLevels = true, CustomConverter = LoadCustomConverter()
                            }.Convert(students, _importRule.ImpRuleDefinition);
                            // The student category is added as a default value before conversion,
                            // for the records imported from this page.
                            _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STUDENT).ToString());
                            // Passes the school location found by AddLocation, which may be null.
                            new OneRosterDataConverter().ConvertAll(dt, _session, _importRule.ImpRuleDefinition, schoolLocation);
                            List<UserAccountBase> importedUsers = new List<UserAccountBase>();
                            // Every row on this page goes to the built-in Students group.
                            _importRule.Import(dt, new string[1]
                            {
                                UserGroup.BuiltinGroups.Students.Name
                            }, importedUsers);

                            // Adds the page's record count, not the number of rows Import
                            // accepted.
                            intTotalImported += students.Count;
                        }
                    }
                    else
                    {
                        // Because this throw skips SetLastRunData and the _totalStudents update
                        // for this school, later schools still run, since the catch stays inside
                        // this method.
                        throw new Exception(response.StatusCode.ToString());
                    }

                    intCurrentOffset += 100;
                }

                // As called from Import, importRule here is the same definition object that
                // _importRule.ImpRuleDefinition holds.
                importRule.SetLastRunData(1);

                _totalStudents = _totalStudents + intTotalImported;
                MqEventLog.LogInformation(
                    "Found " + intTotalImported + " students at " + school.name);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                importRule.TotalErrors++;
            }
        }

        /// <summary>
        /// Builds a UserDataConverter whose only required mapped field is Location, using the
        /// UserAccount Location field's name and ID and tied to this rule definition's ID. Only the
        /// student path uses it.
        /// </summary>
        private UserDataConverter LoadCustomConverter()
        {
            UserDataConverter converter = new UserDataConverter(_session);
            MqCenCore.MappedField location = new MappedField(_session, _importRule.ImpRuleDefinition.ID);
            location.ExternalFieldName = MqCenCore.UserAccount.DtsFields.Location.Name;
            location.FieldID = MqCenCore.UserAccount.DtsFields.Location.ID;
            
            converter.RequiredMappedFields = new List<MqCenCore.MappedField> { location };
            
            return converter;
        }
        
        /// <summary>
        /// Follows the same paging and import pattern as ImportStudents, with four differences: it
        /// uses the teachers endpoint, skips agent enrichment, uses no custom converter, and
        /// imports into the Teachers group with no location.
        /// </summary>
        private async Task ImportStaff(OneRosterSchoolDetail school, MqCenCore.ImportRule importRule, VNLocation schoolLocation)
        {
            MqEventLog.LogInformation("Getting Staff");
            
            try
            {
                _importRule.Reset();
                
                var client = await GetHttpClient();
                string strQuery = "";

                int intTotalImported = 0;

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                //THIS ONLY GRABS CURRENT TEACHERS
                var sourceid = "0"; //0 = district office
                // A null school falls back to source ID "0" and this label, so the query targets
                // "schools/0/teachers".
                string schoolname = "district office";
                if (school != null)
                {
                    sourceid = school.sourcedId;
                    schoolname = school.name;
                }
                MqEventLog.LogInformation("Getting Staff for " + schoolname);

                while (boolMoreRecords)
                {
                    // Only active teachers are requested, with the same limit, offset and encoded
                    // filter pattern as the student query.
                    strQuery = "schools/" + sourceid + "/teachers?limit=100&offset=" + intCurrentOffset + "&filter=" +
                               MqCenUtils.URLEncode("status='active'");
                    
                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    HttpResponseMessage response = await client.GetAsync(strQuery)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    if (response.IsSuccessStatusCode)
                    {
                        var staffString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString=" + staffString);

                        var t = JsonConvert.DeserializeObject<RecordImporter.Entities.OneRoster.OneRosterStaffContainer>(staffString);
                        if (t != null)
                        {
                            //Depending on the number or records in the school
                            //container we could have a tag of teachers OR users plus the tag
                            //of the other one will be an empty array."
                            //So, just grab the users if they exist
                            var staffs = t.users;
                            if (staffs == null || staffs.Count == 0)
                            {
                                staffs = t.teachers;
                            }

                            //no more records
                            if (staffs == null || staffs.Count == 0)
                            {
                                boolMoreRecords = false;
                                continue;
                            }

                            MqEventLog.LogInformation("Got" + staffs.Count + "staffs");

                            // Holds only this page's count, the same as in the student path.
                            _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                            DataTable dt = new ImportToDataTableConverter()
                            {
                                ConvertPropertiesInLowerLevels = true
                            }.Convert(staffs, _importRule.ImpRuleDefinition);
                            
                            // Rows are tagged with the staff category, although Import gates this
                            // call on the teacher category check; ShouldImport enables both for
                            // "Staff".
                            _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.ACCOUNT_CATEGORY_STAFF).ToString());
                            // A null location is passed, so staff rows get no school location from
                            // this importer.
                            new OneRosterDataConverter().ConvertAll(dt, _session, _importRule.ImpRuleDefinition, null);
                            List<UserAccountBase> importedUsers = new List<UserAccountBase>();
                            _importRule.Import(dt, new string[1]
                            {
                                UserGroup.BuiltinGroups.Teachers.Name
                            }, importedUsers);

                            // Counts records received on the page, which are added to _totalStaff
                            // only if paging ends without an exception.
                            intTotalImported += staffs.Count;
                        }
                    }
                    else
                    {
                        throw new Exception(response.StatusCode.ToString());
                    }

                    intCurrentOffset += 100;
                }

                // Skipped when any page fails, since the throw jumps to the catch and TotalErrors
                // is raised instead.
                importRule.SetLastRunData(1);

                _totalStaff = _totalStaff + intTotalImported;
                MqEventLog.LogInformation(
                    "Found " + intTotalImported + " staff at " + schoolname);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                importRule.TotalErrors++;
            }
        }
        
        /// <summary>
        /// Fetches one user by ID and unwraps the user object from its container. A non-success
        /// status logs a warning and returns null. A null container makes the unwrap throw, which
        /// is caught, so null is returned then too.
        /// </summary>
        private async Task<OneRosterUserDetail> GetOneRosterUser(string userID)
        {
            OneRosterUserDetail user = null;
            
            try
            {
                var client = await GetHttpClient();
                string strQuery = "users/" + userID;

                HttpResponseMessage response = await client.GetAsync(strQuery)
                    .ConfigureAwait(continueOnCapturedContext: false);

                if (response.IsSuccessStatusCode)
                {
                    var userString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("userString=" + userString);

                    var userContainer = JsonConvert.DeserializeObject<RecordImporter.Entities.OneRoster.OneRosterUser>(userString);
                    user = userContainer.user;
                }
                else
                {
                    MqEventLog.LogWarning("Failed to get user " + userID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return user;
        }
        
        //Takes more time, but there is no other way to get to students parent(s) 
        private async Task<bool> SetAdditionalInfo(List<OneRosterStudentDetail> students)
        {
            // One sequential GET is made for each agent of each student, so a page of 100 students
            // with two agents each costs 200 extra requests. Returns false if anything throws;
            // students handled before that point keep the fields already set.
            try
            {
                foreach (var student in students)
                {
                    if (student.agents != null && student.agents.Count > 0)
                    {
                        // Counts only agents that pass the parent check, so teachers and failed
                        // lookups do not use up a parent slot.
                        int intAgentCount = 0;
                        foreach (var agent in student.agents)
                        {
                            var fullAgent = await GetOneRosterUser(agent.sourcedId);

                            if (fullAgent != null)
                            {
                                if (UserIsParent(fullAgent))
                                {
                                    intAgentCount++;
                                    if (intAgentCount == 1)
                                    {
                                        student.parent1name = fullAgent.givenName + " " + fullAgent.familyName;
                                        student.parent1email = fullAgent.email;
                                        // The first parent fills slot 1, and continue moves on to
                                        // the next agent.
                                        continue;
                                    }
                                    
                                    if (intAgentCount == 2)
                                    {
                                        student.parent2name = fullAgent.givenName + " " + fullAgent.familyName;
                                        student.parent2email = fullAgent.email;
                                        // The second parent ends the scan for this student. With
                                        // agents [parent A, teacher T, parent B], slot 1 is A, the
                                        // teacher name comes from T and slot 2 is B. With [A, B,
                                        // T], T is never fetched.
                                        break;
                                    }
                                }
                                else if (UserIsTeacher(fullAgent))
                                {
                                    // The name comes from a local Teacher account with the agent's
                                    // email, or is empty if none is found. A later teacher agent
                                    // overwrites an earlier one.
                                    student.teachername = LookupTeacher(fullAgent.email);
                                }
                            }
                        }
                    }

                    if (student.grades != null && student.grades.Count > 0)
                    {
                        // Only the first entry of grades is kept as the grade level.
                        student.gradelevel = student.grades[0];
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        private bool UserIsParent(OneRosterUserDetail user)
        {
            // These three role names count as a parent.
            List<string> rolesToCheck = new List<string>() { "guardian", "parent", "relative" };
            return UserIsXRole(user, rolesToCheck);
        }

        private bool UserIsTeacher(OneRosterUserDetail user)
        {
            List<string> rolesToCheck = new List<string>() { "teacher" };
            return UserIsXRole(user, rolesToCheck);
        }

        /// <summary>
        /// Checks the single role field first, then each entry of the roles list, and stops at the
        /// first match. For example, role "student" with roles [{"role":"parent"}] is still a
        /// parent.
        /// </summary>
        private bool UserIsXRole(OneRosterUserDetail user, List<string> rolesToCheck)
        {
            bool hasRole = false;
            if (!string.IsNullOrEmpty(user.role))
            {
                if (IsXRole(user.role, rolesToCheck))
                {
                    hasRole = true;
                }
            }

            if (!hasRole)
            {
                if (user.roles != null && user.roles.Count > 0)
                {
                    foreach (var foundrole in user.roles)
                    {
                        if (IsXRole(foundrole.role, rolesToCheck))
                        {
                            hasRole = true;
                            break;
                        }
                    }
                }
            }

            return hasRole;
        }

        private bool IsXRole(string role, List<string> rolesToCheck)
        {
            // Plain string equality is exact and case-sensitive, so "Parent" does not match
            // "parent".
            return rolesToCheck.Exists(x => x == role);
        }

        private string LookupTeacher(string teacherEmail)
        {
            string retName = "";
            
            //Find the Teacher and get the name
            if (teacherEmail != "")
            {
                var teacher = _session.UserAccounts.FirstWithEmail(teacherEmail, new []{UserAccount.SecurityType.Teacher});
                if (teacher != null)
                {
                    retName = teacher.Name;
                }
            }

            return retName;
        }
        
        /// <summary>
        /// Called before every request. It refreshes the token if needed, creates the shared client
        /// once, then swaps in the current bearer header.
        /// </summary>
        private async Task<HttpClient> GetHttpClient()
        {
            if (ShouldRefreshToken() || _authToken == "")
            {
                var tokenDetail = await GetToken();
                // If GetToken returns null, the old token, or an empty one, stays in place. An
                // empty token goes out as "Bearer " and causes another token attempt on the next
                // call.
                if (tokenDetail != null)
                {
                    _authToken = tokenDetail.access_token;
                }
            }
            
            if (_client == null)
            {
                _client = new HttpClient();
                _client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);
                _client.DefaultRequestHeaders.Accept.Clear();
                _client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));
            }
            HttpClient client = _client;
            // The old header is removed before the new one is added, so the shared client never
            // carries two Authorization values.
            client.DefaultRequestHeaders.Remove("Authorization");
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "Authorization", string.Format("Bearer {0}", _authToken));

            return client;
        }

        /// <summary>
        /// Refreshes when the expiry is unknown or less than three minutes away. With expiry 10:00,
        /// a call at 9:58 gives 2 minutes and refreshes, a call at 9:50 gives 10 minutes and keeps
        /// the token, and a call after 10:00 gives a negative span and refreshes.
        /// </summary>
        private bool ShouldRefreshToken()
        {
            bool boolShouldRefresh = false;
            if (_tokenExp == DateTime.MinValue)
            {
                boolShouldRefresh = true;
            }
            else
            {
                TimeSpan diff = _tokenExp - DateTime.Now;
                if (diff.TotalMinutes < 3)
                {
                    boolShouldRefresh = true;
                }
            }

            return boolShouldRefresh;
        }
    }
}
