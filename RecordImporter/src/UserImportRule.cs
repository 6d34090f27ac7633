/*
 * Imports user records into the users project and either updates matching accounts or creates new
 * ones. SyncPage turns a page of source objects into a DataTable with ImportToDataTableConverter.
 * Import then hands each row to ImportUser, together with the source object at the same index.
 * ImportUser fills a UserAccountBase through SetUserData and looks for an existing account with
 * FindExistingAccountMatch. That search tries the source system's own external ID first, then
 * e-mail, the configured unique fields and organization-scoped keys. Updated users' groups are
 * collected in the rule's ProcessedItems, and UpdateGroups applies them once the imports have run.
 * Outcomes are counted on the rule, and many methods log exceptions through MqEventLog instead of
 * throwing.
 */
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using static MqCenCore.ConfigurationItemManager;

namespace RecordImporter {

    /// <summary>
    /// Holds one ImportRule and the session it imports into. The only state kept between rows is
    /// the cached list of unique-field groups; per-row data lives in a fresh UserAccountBase built
    /// for every record.
    /// </summary>
    public class UserImportRule : IRecordImporter {

         private readonly MqCensusSessionCore _session;
        /// <summary>
        /// The users project taken from the session in the constructor. When it is null, Import
        /// processes no rows at all.
        /// </summary>
        private readonly VNProject _projectUsers;
        /// <summary>
        /// Groups of fields used as fallback match keys. There is one inner list per ';'-separated
        /// entry of the UserImportVirtualRecordUniqueFields setting, holding the fields named by
        /// that entry's ','-separated parts. GetFieldIDsToCompareUsers fills it, and stage 2 of
        /// UserExistsButNotLinked(UserAccountBase) reads it.
        /// </summary>
        private List<List<Field>> _fieldIDsTocompare;
        private FieldValueCollection _defValues;
        /// <summary>
        /// Set once in the constructor and passed to FindExistingAccountMatch by ImportUser. The
        /// default branch of that method hands this field, not its own parameter, to
        /// FirstWithExternalID.
        /// </summary>
        private MqCenCore.UserAccount.SecurityType SecurityType;

        /// <summary>
        /// Definition of how the data source is mapped and what custom values distinguish users should have
        /// </summary>

        public ImportRule ImpRuleDefinition { get; set; }

        /// <summary>
        /// Handed to ImportToDataTableConverter in SyncPage. If it also implements
        /// IExternalEntityConverter&lt;S, UserAccountBase, object&gt; for the page's source type,
        /// SetUserData lets it copy extra data from the source object onto the user being imported.
        /// </summary>
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>
        /// If set to TRUE the record will be skipped (user won't be imported) if it doesn't have an e-mail address
        /// </summary>
        public bool SkipIfNoEmail { get; set; }

        /// <param name="session">The session is used to determine policies for required fields</param>
        /// <param name="impRuleDefinition">Definition of how the data source is mapped and what custom values distinguish users should have </param>
        public UserImportRule(MqCensusSessionCore session, ImportRule impRuleDefinition) {

            this.ImpRuleDefinition = impRuleDefinition;
            this._session = session;

             // An empty list means the unique-field groups have not been loaded yet.
             // GetFieldIDsToCompareUsers parses the setting only while Count is 0.
             _fieldIDsTocompare = new List<List<Field>>();

            // Get The Project Users
            this._projectUsers = session.Projects.GetUsersProject();

            // Default SkipIfNoEmail is false.
            this.SkipIfNoEmail = false;

            // This security type is what ImportUser passes into the matching logic for every
            // record.
            this.SecurityType = MqCenCore.UserAccount.SecurityType.Conflict_or_No_Security_Group;

        }

        /// <summary>
        /// Deallocates resources used by default value collections
        /// </summary>
        public void Reset() {

            _defValues = null;

        }

        /// <summary>
        /// imports a given set of records using this rule
        /// </summary>
        /// <param name="records"></param>
        public void Import<T>(System.Data.DataTable records, string[] addToGroups, IList<T> sourceUsersToSync) {
            // Exceptions raised inside ImportUser are caught there, so the loop continues past a
            // single bad user. An exception from building the mapped row or the default values
            // ends the remaining rows of this call.
            try {
                if (_projectUsers != null) {
                    // Find the field ids that match the fields in natural keys.

                    GetFieldIDsToCompareUsers(_projectUsers);

                    // The rule's default values are resolved once per call, and every row of this
                    // table shares them.
                    FieldValueCollection defValues = ImpRuleDefinition.DefaultValues.GetFieldValueCollection(_projectUsers);
                    // This counter pairs row n of the table with element n of sourceUsersToSync.
                    // With 3 rows and 2 source objects, the third row gets default(T) from
                    // ElementAtOrDefault.
                    int elementIndex = 0;

                    foreach (DataRow dataRow in records.Rows) {
                        MappedDataRow mappedRecord = new MappedDataRow(ImpRuleDefinition.MappedFields, dataRow);
                        // When no source list is given, as for a plain table import, default(T) is
                        // passed down to SetUserData.
                        T sourceUser = default;
                        if (sourceUsersToSync != null) {
                            sourceUser = sourceUsersToSync.ElementAtOrDefault(elementIndex);
                        }
                        // ImportUser does its own matching, counting and logging and returns
                        // nothing, so Import has no per-row result.
                        ImportUser(mappedRecord, defValues, addToGroups, sourceUser);
                        elementIndex++;
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The category passed on is an empty string, so the category step of MergeGroups adds
        /// nothing here. The result is addToGroups plus whatever the row's Groups column lists.
        /// </summary>
        private List<string> GetGroupsForUser(MappedDataRow userRecord, string[] addToGroups) {
            string sortCategory       = String.Empty;
            string staticGroupsInFile = userRecord.Get(UserAccount.DtsFields.Groups);
            return MergeGroups(addToGroups, sortCategory, staticGroupsInFile);
        }

        /// <summary>
        /// Builds an ordered, de-duplicated group list in three steps: the groups passed in (blank
        /// ones skipped), then the group for the category, then the ';'-separated groups from the
        /// data file. For example, {"A"," ","A"} with file groups "B;A" gives ["A","B"].
        /// Comparisons are exact and case-sensitive. File entries are not trimmed, so "B; C" adds "
        /// C".
        /// </summary>
        private List<string> MergeGroups(string[] arrGroups, string category, string groups) {
            List<string> finalGroups = new List<string>();

            try {
                // Should be any groups that we pass into the converter.
                if (arrGroups != null && arrGroups.Length > 0) {
                    foreach (string grp in arrGroups) {
                        if (finalGroups.Exists(x => x == grp) == false && string.IsNullOrWhiteSpace(grp) == false) {
                            finalGroups.Add(grp);
                        }
                    }
                }

                // Should be any groups matching the category of the record (or to clear the groups if empty)
                if (String.IsNullOrEmpty(category) == false) {
                    // The category is turned into a group name through the session. It is added
                    // only when a non-empty name comes back.
                    string categoryGroup = UserGroup.GetFromCategory(category, _session);

                    if (string.IsNullOrEmpty(categoryGroup) == false) {
                        if (finalGroups.Exists(x => x == categoryGroup) == false) {
                            finalGroups.Add(categoryGroup);
                        }
                    }
                }

                // Should be any custom groups defined in the data file
                if (String.IsNullOrEmpty(groups) == false) {
                    string[] arrGrp = groups.Split(';');

                    foreach (string grp in arrGrp) {
                        if (finalGroups.Exists(x => x == grp) == false)
                        {
                            MqEventLog.LogInformation(
                                "Will add this user to the groups [" + grp + "] ");

                            finalGroups.Add(grp);
                        }
                    }
                }
            } catch (Exception ex) {
                // If an exception occurs, the groups collected so far are still returned rather
                // than null.
                MqEventLog.LogError(ex);
            }

            return finalGroups;
        }

        /// <summary>
        /// Matches a mapped row to an account by its Email_1 value first. Only if that finds
        /// nothing does it try the employee/student ID within the rule's organization. It returns
        /// null when neither matches or when a lookup throws.
        /// </summary>
        private MqCenCore.UserAccount UserExistsButNotLinked(MappedDataRow mappedRow) {
            MqCenCore.UserAccount existingMatch = null;

            try {
                MqCenCore.UserAccount account = null;
                account = _session.UserAccounts.FirstWithEmail(mappedRow.Get(UserAccount.DtsFields.Email_1));

                if (account == null) {
                    // An orgID of 0 is passed along when the rule has no organization.
                    int orgID = 0;

                    if (ImpRuleDefinition.Organization != null) {
                        orgID = ImpRuleDefinition.Organization.ID;
                    }

                    account = _session.UserAccounts.FirstWithIDWithinOrganization(mappedRow.Get(UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID), orgID);
                }

                if (account != null) {
                    existingMatch = account;
                }
               
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }

            return existingMatch;
        }

        /// <summary>
        /// Looks for an account in the organization that has any logon equal to the e-mail value,
        /// then loads it again by ID from this importer's session. It returns null for an empty
        /// e-mail, for orgID 0 or less, or when nothing matches.
        /// </summary>
        private MqCenCore.UserAccount MatchEmailOtherDomains(string emailValue, int orgID) {
            MqCenCore.UserAccount foundMatch = null;

            try {
                int intUserID = 0;

                if (!string.IsNullOrEmpty(emailValue) && orgID > 0) {
                    MqCenCore.UserAccount account = _projectUsers.Session.UserAccounts.FirstWithAnyLogonInOrganization(emailValue, orgID);

                    if (account != null) {
                        intUserID = account.ID;
                    }
                }

                // intUserID stays 0 when the lookup was skipped or found nothing, so no second
                // lookup happens then.
                if (intUserID > 0) {
                    foundMatch = _session.UserAccounts.Get(intUserID);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }

            return foundMatch;
        }

        /// <summary>
        /// Parses the unique-fields setting into _fieldIDsTocompare. For example, "A,B;C" gives two
        /// groups, [A,B] and [C], after each part's macro is resolved and looked up as a field.
        /// Parts that resolve to empty text or to no field are dropped, and groups left empty are
        /// not added. If nothing usable results, the list stays empty and the setting is parsed
        /// again on the next Import.
        /// </summary>
        private void GetFieldIDsToCompareUsers(VNProject usersProject) {
            try {
                if (usersProject != null) {
                    if (_fieldIDsTocompare.Count == 0) {
                        ConfigurationItemManager m = new ConfigurationItemManager(usersProject.Session);
                        MqFieldMacroHelper macroHelper = new MqFieldMacroHelper(usersProject);

                        var uniqueFieldsString = m.GetSettingValue(Setting.UserImportVirtualRecordUniqueFields);

                        // Each ';'-separated entry becomes its own group of match fields.
                        var arrConditionsAndFieldIDs = uniqueFieldsString.Split(';');

                        MqMacroHelper mac = new MqMacroHelper();

                        string str = String.Empty;

                        foreach (string condRecAndFieldIDTemp in arrConditionsAndFieldIDs) {
                            // For one import there could be multiple ID columns (all of them go to the same record)
                            var fieldsThisRuleList = new List<Field>();
                            // A ',' inside an entry lists several fields that all belong to that
                            // one group.
                            if (condRecAndFieldIDTemp.Contains(',')) {
                                foreach (string combinedFields in condRecAndFieldIDTemp.Split(',')) {
                                    // Macros are resolved here, once per load, so matching each
                                    // row can use Field objects directly.
                                    str = macroHelper.ResolveMacro(combinedFields); // Let's resolve the macro here so that we don't have to do it at comparison time.
                                    MqEventLog.LogInformation($"GetFieldIDsTocompareUsers:Resolve Macro {combinedFields}=" + str);

                                    if (!string.IsNullOrEmpty(str)) {
                                        // The resolved text is looked up as a field of the users
                                        // project. Unknown names give null and are ignored.
                                        Field l_field = usersProject.Fields.GetField(MqCenUtils.IfNullL(str));
                                        if (l_field != null) {
                                            fieldsThisRuleList.Add(l_field);
                                        }
                                    }
                                }
                            } else {
                                str = macroHelper.ResolveMacro(condRecAndFieldIDTemp); // Let's resolve the macro here so that we don't have to do it at comparison time.
                                MqEventLog.LogInformation($"GetFieldIDsTocompareUsers:Resolve Macro {condRecAndFieldIDTemp}=" + str);

                                if (!string.IsNullOrEmpty(str)) {
                                    Field l_field = usersProject.Fields.GetField( MqCenUtils.IfNullL( str ) );
                                    if (l_field != null) {
                                        fieldsThisRuleList.Add(l_field);
                                    }
                                }
                            }

                            // Only groups with at least one resolved field are kept, so stage 2
                            // never iterates an empty group.
                            if (fieldsThisRuleList.Count > 0) {
                                _fieldIDsTocompare.Add(fieldsThisRuleList);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError("GetFieldIDsTocompareUsers: " + ex);
            }
        }

        /// <summary>
        /// synchronizes the local data source with Family ID
        /// </summary>
        public void Sync<T>(string[] addToGroups) {
            // The rule definition's InitializeImport is called before any paging, and
            // FinalizeImport is called afterwards.
            ImpRuleDefinition.InitializeImport();
            object o = null;
            while (o != null) {
                List<T> records = null;
                SyncPage(records, addToGroups);
            }

            ImpRuleDefinition.FinalizeImport(1);
        }

        /// <summary>
        /// Synchronizes one page from a source that we will now only call one page
        /// </summary>
        public void SyncPage<T>(IList<T> sourceUsersToSync, string[] addToGroups) {
            // A null or empty page does nothing and leaves TotalProcessed unchanged. If conversion
            // or import throws, the page's count is not added either.
            try {
                if (sourceUsersToSync != null && sourceUsersToSync.Count > 0) {
                    MqEventLog.LogInformation("Synchronizing " + sourceUsersToSync.Count + " user accounts.");

                    var converter = new ImportToDataTableConverter(this.CustomConverter);
                    // The table's rows must come out in the same order as sourceUsersToSync,
                    // because Import pairs them by position.
                    DataTable records = converter.Convert(sourceUsersToSync, ImpRuleDefinition);

                    Import(records, addToGroups, sourceUsersToSync);

                    MqEventLog.LogInformation($"Finished synchronizing {sourceUsersToSync.Count} user accounts of one page.");

                    // The whole page count is added after Import, so rows skipped for no e-mail or
                    // that failed to save are also counted as processed.
                    ImpRuleDefinition.TotalProcessed += sourceUsersToSync.Count;
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the per-row pipeline in order: build the import object, skip it if required e-mail
        /// is missing, find an existing account, set authentication, then update or create.
        /// </summary>
        private void ImportUser<T>(MappedDataRow userRecord, FieldValueCollection defaultValues, string[] addToGroups,
            T sourceUserToSync) {
            try {
                if (userRecord != null) {
                    UserAccountBase userToImport = new UserAccountBase();

                    // This must come first, because the external ID, names and e-mail that are
                    // logged and matched on are read from userToImport.
                    SetUserData(userToImport, userRecord, defaultValues, addToGroups, sourceUserToSync);


                    ImpRuleDefinition.Logger.LogInformation("Looking for an existing user with External ID (tUID):" + this.GetExternalIDToLog(userToImport));

                    string userFullName = GetUserFullNameToLog(userToImport);
                    string email        = GetUserEmailToLog(userToImport);

                    // The e-mail checked is userToImport.Email, or the Email_1 field value when
                    // that is empty. A row with no e-mail is only logged and is neither created
                    // nor updated.
                    if (SkipIfNoEmail && string.IsNullOrEmpty(email)) {
                        ImpRuleDefinition.Logger.LogInformation("Not importing user " + userFullName + " because it has no e-mail address", MqEventLog.EventLogLevel.Error);
                    } else {
                        // The matching fields in userToImport have already been filtered by
                        // OnlySyncFields and GetUserFieldsToRemove inside SetUserData. Fields
                        // removed there cannot serve as match keys.
                        MqCenCore.UserAccount existingUser = FindExistingAccountMatch(userToImport, userRecord, SecurityType);
                        string toLog = $"{userFullName}, Email: {email}, Username: {userToImport.UserName}"+
                            $" ,Excel_TUID:{ userToImport.ExternalID_Excel},"+
                            $"TUID:{userToImport.ExternalID}, PS_TUID:{userToImport.ExternalID_PowerSchool}";

                        ImpRuleDefinition.Logger.LogInformation("Importing User: " + toLog);

                        // SetAuth adds its values to AdditionalData, so it runs before the update
                        // or create that saves that data.
                        this.SetAuth(existingUser, userToImport);

                        if (existingUser != null) {
                            MqEventLog.LogInformationDebug($"Found user:{existingUser.ID} and will update with " +
                                $"{userToImport.AdditionalData.ToStringIDs(true)}");
                            UpdateUser(existingUser, userToImport);
                        } else {
                            CreateUser(userToImport);
                        }
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// we will set the authentication optionally if the rule was defined to set it with a default authentication type (such as ADFS)
        /// </summary>
        private void SetAuth(MqCenCore.UserAccount existingUser, UserAccountBase userToImport) {
            // Sets authentication only for a new user, or for an existing user whose ExternalID is
            // empty. An account that already has an ExternalID keeps its authentication. Nothing
            // happens unless the rule's ImportAuthType is greater than 0.
            try
            {
                var setAuth = false;
                if (existingUser == null)
                {
                    setAuth = true;   // a new user so we can just set the auth to what we expect.
                }
                else if (string.IsNullOrEmpty(existingUser.ExternalID))
                {
                    setAuth=true;  // we need to set it unless the user already comes from another external system (we shouldn't change the auth which would create a new user)
                }
                if (setAuth && ImpRuleDefinition.ImportAuthType > 0)
                {
                    userToImport.Authentication = this.ImpRuleDefinition.ImportAuthType;
                    userToImport.AdditionalData.Add(UserAccount.DtsFields.Authentication, this.ImpRuleDefinition.ImportAuthType);

                    // Whenever the import authentication type is applied, the account is also
                    // marked as able to log in (Can_Log_In = 1).
                    userToImport.AdditionalData.Add(UserAccount.DtsFields.Can_Log_In, 1);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Searches for an existing account by the external ID of the import source and falls back to natural keys such as the e-mail address.
        /// </summary>
        private MqCenCore.UserAccount FindExistingAccountMatch(UserAccountBase userToImport, MappedDataRow userRecord, MqCenCore.UserAccount.SecurityType securityType = MqCenCore.UserAccount.SecurityType.Tutorials_and_Roles) {
            // Tries two steps in turn: first the external ID that belongs to the rule's source
            // system, then natural keys through UserExistsButNotLinked. A natural-key match is
            // dropped if the account is already linked to the same kind of source, so the caller
            // creates a new user instead.
            MqCenCore.UserAccount existingUser = null;

            try {
                // The source number picks which external-ID column is used for the first lookup
                // and for the later check on natural-key matches.
                int importSource = ImpRuleDefinition.ImportSource;
                switch (importSource) {
                    case (int) ImportRule.SourceSystemType.PowerSchool:
                        existingUser = _session.UserAccounts.FirstWithExternalID_PowerSchool(userToImport.ExternalID_PowerSchool);
                        break;
                    case (int) ImportRule.SourceSystemType.ExcelOrStudentFile:
                        existingUser = _session.UserAccounts.FirstWithExternalID_Excel(userToImport.ExternalID_Excel);
                        break;
                    case (int) ImportRule.SourceSystemType.OneRoster:
                        existingUser = _session.UserAccounts.FirstWithExternalID_OneRoster(userToImport.ExternalID_OneRoster);
                        break;
                    // Any source other than PowerSchool, Excel/student file or OneRoster is looked
                    // up by the generic ExternalID, using the class's SecurityType field.
                    default:
                        // We will look for the user by external ID
                        existingUser = _session.UserAccounts.FirstWithExternalID(userToImport.ExternalID, SecurityType);
                        break;
                }

                // Just in case the user already exists w/o an external ID, we match by e-mail or other natural keys
                if (existingUser == null)
                {
                    MqEventLog.LogInformationDebug($"User was not found using ImportSouce");
                    // userToImport is a UserAccountBase, so this calls the staged overload that
                    // uses e-mails, configured unique fields and organization keys.
                    existingUser = UserExistsButNotLinked(userToImport);

                    if (existingUser != null)
                    {
                        switch (importSource)
                        {
                            // For PowerSchool, a natural-key match is kept even when that account
                            // already carries a PowerSchool ID.
                            case (int)ImportRule.SourceSystemType.PowerSchool:
                                // For powerschool we keep the match because PowerSchool has a more complex Id which we need to check first using the ExternalID_PowerSchool column.
                                break;
                            // Example: an Excel import whose row ID "123" found no account, but
                            // whose e-mail matches an account with ExternalIDExcel "999". That
                            // match is cleared, and ImportUser creates a new user.
                            case (int)ImportRule.SourceSystemType.ExcelOrStudentFile:
                                if (!string.IsNullOrEmpty(existingUser.ExternalIDExcel))
                                    existingUser = null;

                                    break;
                            case (int)ImportRule.SourceSystemType.OneRoster:
                                if (!string.IsNullOrEmpty(existingUser.ExternalIDOneRoster))
                                {
                                    MqEventLog.LogInformationDebug("User Cleared because, was a OneRoster import and ExternalIDOneRoster Contained:" + existingUser.ExternalIDOneRoster);
                                    existingUser = null;
                                }
                                break;
                            // For the remaining sources, a natural-key match that already has a
                            // generic ExternalID is discarded.
                            default:
                                // Clear the matched account -- different systems may import persons with an external Id and if not, an e-mail still uniquely identifies someone.
                                if (!string.IsNullOrEmpty(existingUser.ExternalID))
                                {
                                   MqEventLog.LogInformationDebug("User cleared because ExternalID was present." + existingUser.ExternalID);
                                   existingUser = null;
                                }
                                break;
                        }

                    }
                    else if (existingUser != null)
                    {
                        MqEventLog.LogInformationDebug($"User not Linked:{existingUser.ID}");
                    }
                }
                else
                {
                    MqEventLog.LogInformationDebug($"UserFound:{existingUser.ID}");
                }

            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }

            return existingUser;
        }

        /// <summary>
        /// Matching runs in three stages and stops at the first hit. Stage 1 uses the e-mails of
        /// userToImport. Stage 2 uses the configured unique-field groups. Stage 3 runs only when
        /// the rule has an organization and tries a cross-domain e-mail match, then the ID within
        /// that organization. It returns null when no stage finds an account or when a lookup
        /// throws.
        /// </summary>
        private MqCenCore.UserAccount UserExistsButNotLinked(UserAccountBase userToImport) {
            
            MqCenCore.UserAccount existingMatch = null;

            try {
                MqCenCore.UserAccount account = null;

                MqEventLog.LogInformationDebug("Stage 1: Attempting email-based match...");
                account = _session.UserAccounts.FirstWithEmails(userToImport);

                if (account != null) {
                    MqEventLog.LogInformationDebug($"Stage 1: Match found by email: {account.ID}");
                }

                // Stage 2 runs only when stage 1 found nothing and at least one unique-field group
                // was loaded.
                if (account == null && this._fieldIDsTocompare.Count > 0) {
                    MqEventLog.LogInformationDebug("Stage 2: Attempting match using configured unique fields...");
                    // Each field in a group is tried on its own, in order, not combined with the
                    // others. For groups [[A,B],[C]], a blank A is skipped, B is tried next, then
                    // C. The first field whose non-blank value matches ends the search.
                    foreach (var condTemp in _fieldIDsTocompare) {
                        foreach (Field l_field in condTemp) {
                            // The value comes from AdditionalData, so a field only helps here if
                            // SetUserData left it in the import data.
                            var extValue = userToImport.AdditionalData.GetValueS(l_field);
                           if ( !string.IsNullOrWhiteSpace( extValue ) ) {
                                MqEventLog.LogInformationDebug($"Stage 2: Trying key '{extValue}' from field '{l_field.Name}'...");
                                // Each key is looked up with the Personnel security type, whatever
                                // SecurityType the importer holds.
                                account = _session.UserAccounts.FirstWithAnyKey(extValue, MqCenCore.UserAccount.SecurityType.Personnel);

                                if (account != null) {
                                    MqEventLog.LogInformationDebug($"Stage 2: Match found using field '{l_field.Name}' with key '{extValue}'. User ID: {account.ID}");
                                    // This only leaves the inner field loop. The check below also
                                    // leaves the outer group loop.
                                    break; 
                                }
                           }
                        }

                        if (account != null) {
                            break;
                        }
                    }
                }

                // Email Match with Other Searches
                if (account == null) {
                    int orgID = 0;

                    if (ImpRuleDefinition.Organization != null) {
                        orgID = ImpRuleDefinition.Organization.ID;
                    }
                    MqEventLog.LogInformationDebug($"Stage 3: Organization-based checks. Organization ID: {orgID}");

                    // Without an organization ID above 0, stage 3 is skipped and no
                    // organization-scoped lookup happens.
                    if (orgID > 0) {

                        var extValue = userToImport.AdditionalData.GetValueS(UserAccount.DtsFields.Email_1);
                        if (!string.IsNullOrWhiteSpace(extValue)) {
                            MqEventLog.LogInformationDebug($"Stage 3: Trying cross-domain email match for '{extValue}'...");
                            account = MatchEmailOtherDomains(extValue, orgID);
                            if (account != null) MqEventLog.LogInformationDebug($"Stage 3: Match found by cross-domain email. User ID: {account.ID}");
                        }

                        // The ID within the organization is tried only when the cross-domain
                        // e-mail match found nothing or the e-mail was blank.
                        if (account == null)
                        {
                            var extValue2 = userToImport.AdditionalData.GetValueS(UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID);
                            if (!string.IsNullOrWhiteSpace(extValue2)) {
                                MqEventLog.LogInformationDebug($"Stage 3: Trying IDWithinOrganization match for '{extValue2}'...");
                                account = _session.UserAccounts.FirstWithIDWithinOrganization(extValue2, orgID);
                                if (account != null) MqEventLog.LogInformationDebug($"Stage 3: Match found by IDWithinOrganization. User ID: {account.ID}");
                            }
                        }
                    }
                }

                if (account != null) {
                    existingMatch = account;
                    MqEventLog.LogInformationDebug($"Final result: User found. ID: {account.ID}");
                } else {
                    MqEventLog.LogInformationDebug("Final result: No matching user found.");
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }

            return existingMatch;
        }

        /// <summary>
        /// sets the user data into the DtsUser Object that.. will be used as parameter as a new user creation or a user synchronization.
        /// </summary>
        private void SetUserData<S>(UserAccountBase targetUserToImport, MappedDataRow userRecord, FieldValueCollection defaultValues, string[] addToGroups, S sourceUserToImport) {
            // Fills the import object step by step, and the order matters. It starts from a fresh
            // field collection, then sets the external ID and user name, then groups, then the
            // mapped columns, then converter data and defaults, then the category. After that it
            // applies the OnlySyncFields filter and the organization, stamps import date, time and
            // IntegrationSource, and finally removes the rule's excluded fields.
            try {
                // A new field collection for each row, so nothing carries over from the previous
                // user.
                targetUserToImport.AdditionalData = _projectUsers.FieldValuesToSave();
                this.SetExternalIDForImport(targetUserToImport, userRecord);

                string userName = userRecord.Get(UserAccount.DtsFields.UserName);

                if (!string.IsNullOrEmpty(userName)) {
                    targetUserToImport.UserName = userName;
                    targetUserToImport.AdditionalData.Add(UserAccount.DtsFields.UserName, targetUserToImport.UserName);
                }

                // Groups are set before SetCategory, which can derive the category from them when
                // the row has none.
                IList<string> allGroups = GetGroupsForUser(userRecord, addToGroups);

                if (allGroups != null) {
                    targetUserToImport.Groups = allGroups.ToArray();
                }

                targetUserToImport.AdditionalData.Load(userRecord.VNDataRow, ImpRuleDefinition.MappedFields, false);

                // The converter hook applies only when the converter was built for the same source
                // type S that this call received. The source object may be default(S) when no
                // source list was given.
                if (this.CustomConverter is IExternalEntityConverter<S, UserAccountBase, object>) {
                    (this.CustomConverter as IExternalEntityConverter<S, UserAccountBase, object>).FillSpecificData(sourceUserToImport, targetUserToImport);
                }



                // The rule's default values are added after the mapped columns and converter data.
                targetUserToImport.AdditionalData.Add(defaultValues.List);
                SetCategory(targetUserToImport, userRecord);

                // When OnlySyncFields is set, every field not listed is removed at this point. The
                // timestamps and IntegrationSource added below come afterwards and are not
                // affected by this filter.
                if (this.ImpRuleDefinition.OnlySyncFields != null) {
                    targetUserToImport.AdditionalData.RemoveAllExcept(this.ImpRuleDefinition.OnlySyncFields);
                }

                // Only reset the organization if the import was set to use an organization.
                if (this.ImpRuleDefinition?.Organization?.ID > 0) {
                    targetUserToImport.OrganizationID = this.ImpRuleDefinition.Organization.ID;
                }
                targetUserToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.Last_Imported_Date, DateTime.Now);
                targetUserToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.Last_Imported_Time, DateTime.Now);
                targetUserToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.IntegrationSource, this.ImpRuleDefinition.ID);

                // Excluded fields are removed last, after the timestamps and IntegrationSource
                // have been added.
                foreach (Field field in this.ImpRuleDefinition.GetUserFieldsToRemove()) {
                    targetUserToImport.AdditionalData.Remove(field.ID);
                }
            } catch (Exception ex) {
                // A failure here is only logged. ImportUser then goes on with a partly filled
                // import object.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// A Category column value in the row wins. Otherwise the category is derived from the
        /// user's groups and written back into the mapped row. It goes into the import data only
        /// when it is non-empty.
        /// </summary>
        private void SetCategory(UserAccountBase userToImport, MappedDataRow userRecord) {
            var category = userRecord.Get(UserAccount.DtsFields.Category);

            if ( string.IsNullOrEmpty( category ) ) {
                category = UserGroup.GetCategoryFromGroups(userToImport.Groups);
                if (string.IsNullOrEmpty(category) == false) {
                    userRecord.Set(UserAccount.DtsFields.Category, category);
                    MqEventLog.LogInformation(
                        "Based on the groups, will add this user to the category ["
                        + category + "] ");
                }
            } else {
                MqEventLog.LogInformation("Will add this user to the category [" + category + "] which was explicitly defined. ");
            }

            if (string.IsNullOrEmpty(category) == false) {
                userToImport.AdditionalData.Add(MqCenCore.UserAccount.DtsFields.Category, category);
            }
        }

        /// <summary>
        /// sets the external id for import which defaults to the unique fields specified by the import rule but can also potentially come from PowerSchool T_UID or for example the Excel_ExternalID that needs to be in a file.
        /// </summary>
        private void SetExternalIDForImport(UserAccountBase userToImport, MappedDataRow userRecord) {
            // UserExternalID chooses the external-ID field that matches the rule's import source.
            // The row's value for that field is read first.
            UserExternalID fld = new UserExternalID(_projectUsers, (ImportRule.SourceSystemType)ImpRuleDefinition.ImportSource);
            string externalID = userRecord.Get(fld.GetDeclaredDtsField());
            if (string.IsNullOrEmpty(externalID)) {
                // As a fallback, the rule's UniqueFields column provides the ID.
                externalID = userRecord.VNDataRow.Get(ImpRuleDefinition.UniqueFields);
                MqEventLog.LogInformationDebug("Since the external ID of the user was empty, we will be using the unique field as defined by the import rule (" + ImpRuleDefinition.UniqueFields + ") which has a value for this user of:" + externalID);
                if (string.IsNullOrWhiteSpace(externalID)) {

                    MqEventLog.LogWarning("The external ID was empty AND the unique field as defined by the import rule (" + ImpRuleDefinition.UniqueFields + ") has NO value for this user.");
                } else {
                    // The PowerSchool suffix is added only on this fallback path with a non-blank
                    // value. For example, a unique value "1001" becomes "1001t" when the rule's
                    // default category is "Teacher", and "1001s" otherwise.
                    if (this.ImpRuleDefinition.ImportSource == (int)ImportRule.SourceSystemType.PowerSchool) {
                        // *** PowerSchool Logic for Appending Suffix Start
                        string suffix = PSGetSuffixFromCategory();
                        externalID += suffix;
                        // *** PowerSchool Logic for Appending Suffix End
                    }
                }
            }

            // The value is stored even when it is empty, in which case a warning has already been
            // logged.
            fld.Set(userToImport, externalID);
        }

        /// <summary>
        /// Returns "t" when the rule's default value for the Category field is exactly "Teacher",
        /// and "s" in every other case. The category read is the rule default, not the row's own
        /// category. If reading it throws, "s" is returned.
        /// </summary>
        private string PSGetSuffixFromCategory() {
            string suffix = "s";

            try {
                string userCategory = ImpRuleDefinition.DefaultValues.List
                    .FirstOrDefault(dv => dv.FieldID == UserAccount.DtsFields.Category.ID)?.DefaultValue;

                if (!string.IsNullOrEmpty(userCategory) && userCategory == "Teacher") {
                    suffix = "t";
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }

            MqEventLog.LogInformationDebug($"Suffix for import is:{suffix}");
            return suffix;
        }

        /// <summary>
        /// Does not update when the rule is AddNew-only. On a successful update it adds the
        /// incoming groups right away and counts a sync. On failure it counts an error and logs the
        /// reason from the update results.
        /// </summary>
        private void UpdateUser(MqCenCore.UserAccount userToUpdate, UserAccountBase updateWithThisInfo) {
            string logMessage = "";
            if (ImpRuleDefinition.ImportNewItemsAndSync != ImportRule.ImportUpdateType.AddNew) {
                UpdatableDtsRecord.UpdateResults results;
                if (_session.UserAccounts.AccountManager.UpdateUser(userToUpdate, updateWithThisInfo.AdditionalData, out results)) {
                    logMessage = "User [" + GetUserNameToLog(updateWithThisInfo) + "] synchronized with external ID: " + GetExternalIDToLog(updateWithThisInfo);
                    // After a successful update, the groups are also recorded in ProcessedItems by
                    // the UpdateUserGroups call further down.
                    userToUpdate.AddToGroups(updateWithThisInfo.Groups);
                    ImpRuleDefinition.TotalSynchronized++;
                } else {
                    ImpRuleDefinition.TotalErrors++;
                    logMessage += " => Failed to update:" + GetUserNameToLog(updateWithThisInfo) + " (External ID: " + GetExternalIDToLog(updateWithThisInfo) + "). " + results.Message;
                    ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Error);
                    logMessage = "";
                }

            } else {
                logMessage = "Skipping updating user:" + GetUserNameToLog(updateWithThisInfo) + " because the rule does not allow updating new items.";
            }
            ImpRuleDefinition.Logger.LogInformation(logMessage);

            // This runs whether the update was skipped, failed or succeeded, so the user's groups
            // are always recorded for the later UpdateGroups pass.
            this.UpdateUserGroups(userToUpdate, updateWithThisInfo.Groups);

        }

        /// <summary>
        /// Appends each group to the list kept for this user ID in the rule's ProcessedItems,
        /// creating the list on first use. Importing the same user twice in one run appends the
        /// groups again, so the list can hold duplicates.
        /// </summary>
        private void UpdateUserGroups(MqCenCore.UserAccount userToUpdate, string[] groups) {
            // We need to make sure the user Groups are synced up on import/Sync
            foreach (string group in groups) {
                if (!ImpRuleDefinition.ProcessedItems.ContainsKey(userToUpdate.ID)) {
                    ImpRuleDefinition.ProcessedItems.Add(userToUpdate.ID, new List<string>());
                    ImpRuleDefinition.ProcessedItems[userToUpdate.ID].Add(group);
                } else {
                    ImpRuleDefinition.ProcessedItems[userToUpdate.ID].Add(group);
                }
                MqEventLog.LogInformation("ProcessedItems Added:"+ userToUpdate.ID + " Group:"+ group);
            }
        }

        /// <summary>
        /// Creates the account unless the rule is SyncExisting-only, and counts an added user or an
        /// error. New users' groups travel in userToImport.Groups and are not added to
        /// ProcessedItems.
        /// </summary>
        private void CreateUser(UserAccountBase userToImport) {
            try {
                var logMessage = "";

                if (this.ImpRuleDefinition.ImportNewItemsAndSync != ImportRule.ImportUpdateType.SyncExisting) {
                    UpdatableDtsRecord.UpdateResults results;
                    MqCenCore.UserAccount user = _session.UserAccounts.AccountManager.CreateUser(userToImport, out results);
                    if (user != null) {
                        ImpRuleDefinition.TotalAdded++;
                        logMessage = "User [" + GetUserNameToLog(userToImport) + "] added with external ID: " + GetExternalIDToLog(userToImport);
                    } else {
                        ImpRuleDefinition.TotalErrors++;
                        logMessage += " => Failed to add:" + GetUserNameToLog(userToImport) + " (External ID: " + GetExternalIDToLog(userToImport) + "). " + results.Message;
                        ImpRuleDefinition.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Error);
                        logMessage = "";
                    }
                } else {
                    logMessage = "Skipping adding user:" + GetUserNameToLog(userToImport) + " because the rule does not allow adding new items.";
                }
                ImpRuleDefinition.Logger.LogInformation(logMessage);
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Gets the external ID of the import source to log
        /// </summary>
        private string GetExternalIDToLog(UserAccountBase userToImport) {
            // Picks the external-ID property that matches the import source, for log messages. For
            // PowerSchool it falls back to the Excel ID when the PowerSchool ID is blank.
            string extIdtoLog = "";
                switch (ImpRuleDefinition.ImportSource) {
                    case ((int)ImportRule.SourceSystemType.ExcelOrStudentFile):
                        extIdtoLog = userToImport.ExternalID_Excel;
                        break;
                    case ((int)ImportRule.SourceSystemType.PowerSchool):
                        extIdtoLog = userToImport.ExternalID_PowerSchool;
                        if (string.IsNullOrWhiteSpace(extIdtoLog)) {
                            extIdtoLog = userToImport.ExternalID_Excel;
                        }
                        break;
                    case (int)ImportRule.SourceSystemType.OneRoster:
                        extIdtoLog = userToImport.ExternalID_OneRoster;
                        break;
                    default:
                        extIdtoLog = userToImport.ExternalID;
                        break;

            }
            return extIdtoLog;
        }

        /// <summary>
        /// This is the user's main Identification logic. If a user has no username or email, they cannot log in.
        /// This getUserNameforLog will pick the best fit to indentify a user.
        /// </summary>
        private string GetUserNameToLog(UserAccountBase userToImport) {
            // Uses the user name when there is one, otherwise the full name. The result can be an
            // empty string.
            string strUserName = "";

            if (!string.IsNullOrEmpty(userToImport.UserName)) {
                strUserName = userToImport.UserName;
            } else {
                strUserName = GetUserFullNameToLog(userToImport);
            }

            return strUserName;
        }

        /// <summary>
        /// getUserFullNameToLog
        /// </summary>
        private string GetUserFullNameToLog(UserAccountBase userToImport) {
            // Uses the FirstName and LastName properties if either is set, so only a first name
            // gives "Ann ". Otherwise it reads the First_Name and Last_Name fields and uses them
            // only when both are present, else it returns an empty string.
            string strFullName = "";

            if (!string.IsNullOrEmpty(userToImport.FirstName) || !string.IsNullOrEmpty(userToImport.LastName)) {
                strFullName = userToImport.FirstName + " " + userToImport.LastName;
            } else {
                FieldValue firstName = userToImport.AdditionalData.Get(UserAccount.DtsFields.First_Name);
                FieldValue lastName = userToImport.AdditionalData.Get(UserAccount.DtsFields.Last_Name);
                if (firstName != null && lastName != null) {
                    strFullName = firstName.ValueS + " " + lastName.ValueS;
                }
            }
            return strFullName;
        }

        /// <summary>
        /// GetUserEmailToLog
        /// </summary>
        private string GetUserEmailToLog(UserAccountBase userToImport) {
            // Uses the Email property, or else the Email_1 field value, or else an empty string.
            // ImportUser also uses this value to decide SkipIfNoEmail, not just for logging.
            string strEmail = "";

            if (!string.IsNullOrEmpty(userToImport.Email)) {
                strEmail = userToImport.Email;
            }
            else {
                FieldValue fv = userToImport.AdditionalData.Get(UserAccount.DtsFields.Email_1);
                if (fv != null) {
                    strEmail = fv.ValueS;
                }
            }

            return strEmail;
        }

        /// <summary>
        /// Replaces each recorded user's groups with the list collected during import, one user at
        /// a time. A failure for one user is logged inside SyncGroupsFromUser and does not stop the
        /// others. The logger is optional.
        /// </summary>
        public void UpdateGroups(Dictionary<int, List<string>> processedItems, BaseLogger logger) {
            try {
                MqEventLog.LogInformation("Starting to Sync Groups.");
                if(logger != null) {
                    logger.LogInformation("Starting to Sync Groups");
                }

                if (processedItems.Count > 0) {
                    foreach (KeyValuePair<int, List<string>> user in processedItems) {
                        MqEventLog.LogInformation("User id:" + user.Key + " has " + user.Value.Count + " Groups");
                        if (logger!=null) {
                            logger.LogInformation("Syncing User Id" + user.Key + " has " + user.Value.Count + " Groups");
                        }
                        SyncGroupsFromUser(user.Key, user.Value);
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs the group sync only when the rule has UpdateGroupsFromSource set and at least one
        /// user was recorded. It should be called after all pages have been imported, so the lists
        /// are complete.
        /// </summary>
        public void UpdateGroups(ImportRule ruleDefinition) {
            try {
                if (ruleDefinition != null) {
                    MqEventLog.LogInformationDebug(
                        "Value for UpdateGroupsFromSource" + ruleDefinition.UpdateGroupsFromSource.ToString() +
                        "Value for ProcessedItems:" + ruleDefinition.ProcessedItems.Count);
                    if (ruleDefinition.UpdateGroupsFromSource && ruleDefinition.ProcessedItems.Count > 0) {
                        UpdateGroups(ruleDefinition.ProcessedItems, ruleDefinition.Logger);
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Loads the account by ID through the rule's session and syncs its groups to exactly the
        /// given list. Errors are logged, not thrown.
        /// </summary>
        private void SyncGroupsFromUser(int userId, List<string> groupListToSync) {
            try {
                MqCenCore.UserAccount user = new MqCenCore.UserAccount(ImpRuleDefinition.Session, userId);
                user.SyncGroupsWithList(groupListToSync);
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
    }
}
