/*
 * Converts rows of Azure directory user data, read through Microsoft Graph, into the user account
 * fields of an import rule. When the converter is built, it looks up an organization and an OU id
 * for the group's display name in the OU table, and falls back to the rule's own organization if
 * that lookup finds none. RequiredMappedFields lazily builds the default mapping from Graph
 * attribute names to user account fields. For each column, ConvertMappedDataRowColumn first runs a
 * field-specific handler that fills or rewrites values in the same data row, sometimes reading
 * other mapped columns, and then passes the column to the shared UserDataConverter. Supervisor
 * lookups call Graph synchronously, and a failure counter held by the instance stops them after
 * repeated failures.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyneZo;
using TaskStatus = System.Threading.Tasks.TaskStatus;

namespace RecordImporter
{
    /// <summary>
    /// Implements IImportRecordConverter by handling a few user fields itself and handing every
    /// column on to a UserDataConverter built on the same session. Each instance is bound to one
    /// import rule and one group for its whole life.
    /// </summary>
    internal class AzureUserDataConverter : IImportRecordConverter
    {
        /// <summary>
        /// Graph client, used only by GetManager to fetch a user's manager.
        /// </summary>
        private readonly GraphServiceClient _client;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Shared conversion that runs after the field-specific handlers. It receives the import
        /// rule passed to the constructor.
        /// </summary>
        private readonly UserDataConverter _userDataConverter;
        private ImportRule _importRule;
        /// <summary>
        /// Cache behind RequiredMappedFields; it stays null until the property is first read.
        /// </summary>
        private List<MappedField> _requiredMappedFields;
        private readonly string _group;
        private MultiChoiceValues _exclude;
        /// <summary>
        /// Organization name for this group, taken from the OU table or else from the rule's
        /// organization. It is "" when neither source gives a name, and never null, because
        /// GetOrgAndOuFromGroup always returns a string.
        /// </summary>
        private readonly string _org;
        /// <summary>
        /// Text form of the nID of the matched OU row. It stays empty when no row with a positive
        /// organization matched. ConvertRecordField_OU uses it to fill empty OU columns.
        /// </summary>
        private readonly string _ou;
        /// <summary>
        /// Kept across every record this instance converts, so once the supervisor cutoff is
        /// reached it holds until the instance is discarded.
        /// </summary>
        private int _failedManagerLookups;
        /// <summary>
        /// Table searched by GetOrgAndOuFromGroup. NAME is the column in it that is compared with
        /// the group's display name.
        /// </summary>
        private const string AU_OU = "tblAD_OU";
        private const string NAME = "tname";
        /// <summary>
        /// Column of the incoming row that ConvertRecordField_UserName reads to fill the secondary
        /// email and the alternate user name.
        /// </summary>
        private const string MAIL = "mail";

        /// <summary>
        /// group must not be null, because its DisplayName is read without a check.
        /// </summary>
        public AzureUserDataConverter(MqCensusSessionCore session, GraphServiceClient client, ImportRule importRule, Group group)
        {
            _session = session;
            _client = client;
            _userDataConverter = new UserDataConverter(_session);
            _importRule = importRule;
            _userDataConverter.ImportRule = _importRule;

            _group = group.DisplayName;

            _exclude = new MultiChoiceValues(importRule.Exclude);
            // Must run after _session is assigned, because the lookup queries the session's data
            // stores. A single query sets both _org and _ou.
            _org = GetOrgAndOuFromGroup(_group, out _ou);
            _failedManagerLookups = 0;
            // The fallback replaces only the organization name. _ou keeps whatever the group
            // lookup left, which is empty when that lookup found nothing.
            if (string.IsNullOrEmpty(_org) && _importRule.Organization != null && !string.IsNullOrEmpty(_importRule.Organization.Name))
            {
                _org = _importRule.Organization.Name;
            }
        }

        public bool ConvertPropertiesInLowerLevels => false;

        /// <summary>
        /// The setter replaces only this converter's rule. _userDataConverter keeps the rule from
        /// the constructor, and a RequiredMappedFields list that is already cached keeps the old
        /// rule's ID.
        /// </summary>
        public ImportRule ImportRule
        {
            get => _importRule;
            set => _importRule = value;
        }

        public List<MappedField> RequiredMappedFields
        {
            get
            {
                // The list is built on the first read and then reused, so later reads return the
                // same list instance.
                if (_requiredMappedFields == null) _requiredMappedFields = LoadRequiredMappedFields();
                return _requiredMappedFields;
            }
        }

        /// <summary>
        /// Builds the default mapping, one MappedField per user account field, each tied to the
        /// current rule's ID. Some source column names are literal Graph attribute names. Others
        /// reuse the target field's own Name or GID, so those column names are whatever that field
        /// defines. CreateChoiceValIfMissing marks the fields whose missing choice values may be
        /// created.
        /// </summary>
        private List<MappedField> LoadRequiredMappedFields()
        {
            var requiredMappedFields = new List<MappedField>();

            MappedField mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "id";
            mf.FieldID = UserAccount.DtsFields.ExternalID.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "givenName";
            mf.FieldID = UserAccount.DtsFields.First_Name.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "surName";
            mf.FieldID = UserAccount.DtsFields.Last_Name.ID;
            requiredMappedFields.Add(mf);


            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Country.Name;
            mf.FieldID = UserAccount.DtsFields.Country.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "state";
            mf.FieldID = UserAccount.DtsFields.StateProv.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.PostalCode.Name;
            mf.FieldID = UserAccount.DtsFields.PostalCode.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.City.Name;
            mf.FieldID = UserAccount.DtsFields.City.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.StreetAddress_1.Name;
            mf.FieldID = UserAccount.DtsFields.StreetAddress_1.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.Name;
            mf.FieldID = UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "businessPhones";
            mf.FieldID = UserAccount.DtsFields.Phone_1.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "mobilePhone";
            mf.FieldID = UserAccount.DtsFields.Phone_2.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "external";
            mf.FieldID = UserAccount.DtsFields.Phone_3.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "officeLocation";
            mf.FieldID = UserAccount.DtsFields.Location.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Department.Name;
            mf.FieldID = UserAccount.DtsFields.Department.ID;
            mf.CreateChoiceValIfMissing = false;
            // Department allows new choice values only when the rule's AddNewUserDepts setting
            // equals Yes; in every other case it stays false.
            if (_importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.AddNewUserDepts) == (int)YesNo.Values.Yes) mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.JobTitle.Name;
            mf.FieldID = UserAccount.DtsFields.JobTitle.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Groups.Name;
            mf.FieldID = UserAccount.DtsFields.Groups.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "mail";
            mf.FieldID = UserAccount.DtsFields.Email_1.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            // Email_2 and UserName_Alt are keyed by their GID. ConvertRecordField_UserName writes
            // the "mail" value under that same key, so the copied value reaches these two
            // mappings.
            mf.ExternalFieldName = UserAccount.DtsFields.Email_2.GID;
            mf.FieldID = UserAccount.DtsFields.Email_2.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            // The Email, UserName and Supervisor handlers find their source columns through the
            // rule's own MappedFields, searched by field ID, and not through this list.
            mf.ExternalFieldName = "UserPrincipalName";
            mf.FieldID = UserAccount.DtsFields.UserName.ID;
            requiredMappedFields.Add(mf);
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.UserName_Alt.GID;
            mf.FieldID = UserAccount.DtsFields.UserName_Alt.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "signInActivity";
            mf.FieldID = UserAccount.DtsFields.LastLogonTime.ID;
            requiredMappedFields.Add(mf);
            // CreateChoiceValIfMissing is the condition ConvertRecordField_Organization checks
            // before it fills in or creates an organization.
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "EmployeeOrgData";
            mf.FieldID = UserAccount.DtsFields.Organization.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "Category";
            mf.FieldID = UserAccount.DtsFields.Category.ID;
            requiredMappedFields.Add(mf);

            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = "Notes";
            mf.FieldID = UserAccount.DtsFields.Comments.ID;
            requiredMappedFields.Add(mf);

            // CreateChoiceValIfMissing here is what lets ConvertRecordField_OU fill an empty OU
            // column with the group's OU id.
            mf = new MappedField(_session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Organizational_Unit.GID;
            mf.FieldID = UserAccount.DtsFields.Organizational_Unit.ID;
            mf.CreateChoiceValIfMissing = true;
            requiredMappedFields.Add(mf);
            return requiredMappedFields;
        }

        /// <summary>
        /// A null argument makes the call do nothing. Any exception is logged at the critical level
        /// and swallowed, so the row keeps whatever had been written before the failure and the
        /// import moves on to the next column.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRecord, MappedField mappedField)
        {
            try
            {
                if (col != null && mappedRecord != null && mappedField != null)
                {
                    // The debug logs before and after conversion read the column by
                    // ExternalFieldName, so that name must exist as a column in the row.
                    MqEventLog.LogInformation($"Before convert,[{mappedField.ExternalFieldName}] value:" + MqCenUtils.IfNull(mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Debugging);
                    // The fields of these branches first, then every field through the shared user conversion.
                    if (mappedField.FieldID == UserAccount.DtsFields.Location.ID)
                    {
                        ConvertRecordField_Location(col, mappedRecord, mappedField, _importRule);
                    }

                    if (mappedField.FieldID == UserAccount.DtsFields.Email_1.ID)
                    {
                        ConvertRecordField_Email(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Supervisor.ID)
                    {
                        ConvertRecordField_Supervisor(col, mappedRecord, mappedField, _importRule);
                    }

                    if (mappedField.FieldID == UserAccount.DtsFields.Organization.ID)
                    {
                        ConvertRecordField_Organization(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.UserName.ID)
                    {
                        ConvertRecordField_UserName(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Organizational_Unit.ID)
                    {
                        ConvertRecordField_OU(col, mappedRecord, mappedField, _importRule);
                    }
                    // Runs for every column, including the ones the branches above handled, so it
                    // sees any value those handlers wrote.
                    _userDataConverter.ConvertMappedDataRowColumn(col, mappedRecord, mappedField);
                    
                    MqEventLog.LogInformation($"After convert,[{mappedField.ExternalFieldName}] value:" + MqCenUtils.IfNull(mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Debugging);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }
        /// <summary>
        /// Reads the column of the rule's first UserName mapping. When that value is non-empty, it
        /// is copied into this field's column. If the row's "mail" column also has non-blank text,
        /// that text is written to the Email_2 and UserName_Alt columns as well. Example: user name
        /// "u" and mail "m" give user name "u", Email_2 "m" and UserName_Alt "m". When the user
        /// name is empty, nothing changes, even if mail is set.
        /// </summary>
        private void ConvertRecordField_UserName(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && rule != null)
                {
                    var mappedField2 = rule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.UserName.ID);
                    if (mappedField != null && mappedField2 != null)
                    {
                        string email = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField2.ExternalFieldName]);
                        if (email != "")
                        {
                            var mail = MqCenUtils.IfNull(record.VNDataRow.Get(MAIL));
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = email;
                            if (!string.IsNullOrWhiteSpace(mail))
                            {
                                MqEventLog.LogInformationDebug($"Setting {mail} in email2 and Alt");
                                record.VNDataRow.DataRow[UserAccount.DtsFields.Email_2.GID] = mail;
                                record.VNDataRow.DataRow[UserAccount.DtsFields.UserName_Alt.GID] = mail;
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }
        /// <summary>
        /// Writes _ou into the OU column only when the mapping allows new choice values, the column
        /// is empty, and the group lookup found an OU. A value already in the column is never
        /// overwritten.
        /// </summary>
        private void ConvertRecordField_OU(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule importRule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing &&
                    MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "" &&
                    !string.IsNullOrEmpty(_ou)                    
                    )
                {

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = _ou;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }
        /// <summary>
        /// Reports false for every property and converts nothing here.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }
        /// <summary>
        /// Accepts every source object.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject) => true;

        /// <summary>
        /// Fills an empty Email_1 column from the column of the rule's UserName mapping. Example:
        /// mail "" and user name "u" give mail "u". A non-empty mail is kept as it is, and when
        /// both are empty the row is left unchanged.
        /// </summary>
        private void ConvertRecordField_Email(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    var mappedField2 = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.UserName.ID).FirstOrDefault();
                    if (mappedField != null && mappedField2 != null && MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "" &&
                        MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField2.ExternalFieldName]) != "")
                    {
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField2.ExternalFieldName]);
                    }

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }

        /// <summary>
        /// Searches the session's Locations by any key for a non-empty location. When a match is
        /// found, the column is written back with the same text it already held. When there is no
        /// match, or the value is empty, the column is not touched.
        /// </summary>
        private void ConvertRecordField_Location(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    var location = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (location != "" && _session.Locations.FirstWithAnyKey(location) != null) //if location exists
                    {
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = location;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }

        /// <summary>
        /// Acts only when the mapping allows new choice values. An empty column takes _org. A
        /// non-empty name that the session's Organizations does not contain is created, with a note
        /// that includes the value in the row's first column. The column is then set to the string
        /// form of what Create returns. The column is always written back, and is "" when no
        /// organization is known.
        /// </summary>
        private void ConvertRecordField_Organization(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    //update org name
                    var org = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (org == "" && _org != null)
                    {
                        org = _org;
                    }

                    if (org != "")
                    {
                        OrganizationCollection orgs = _session.Organizations;
                        if (!orgs.Exists(org))//create org
                        {
                            var newOrg = new UserAccountBase { Name = org };
                            org = orgs.Create(newOrg, "Created from Azure, " + MqCenUtils.IfNull(record.VNDataRow.DataRow[0])).ToString();
                        }
                    }
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = org;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
        }

        /// <summary>
        /// Queries the OU table for rows whose name equals the group name, sorted by nID ascending,
        /// and uses the first row, so the lowest nID wins when names repeat. ou and org are set
        /// only when that row's nOrganization is above 0. Example: nOrganization 5 and nID 12 give
        /// ou "12" and the name of organization 5. A missing nOrganization column, no matching
        /// rows, or an exception leave both values empty.
        /// </summary>
        private string GetOrgAndOuFromGroup(string group, out string ou)
        {
            string org = "";
            //get org from group
            ou = string.Empty;
            try
            {
                var catalog = _session.GetUsersDataStore();
                var table = new DBTable(catalog, AU_OU);
                if (table.FieldExists("nOrganization"))
                {
                    var builder = new SQLStatementBuilder();
                    var fields = new string[] { "nOrganization", "nID" };
                    builder.Select(AU_OU, 1, fields);
                    builder.AddEqualCondition(NAME, group);
                    builder.OrderBy("nID", OrderDirection.Ascending);
                    // The column check above uses the session's users data store, but the query
                    // itself runs through the AuEmployeesAzure project's user data store.
                    var ds = _session.Projects.Get(VNProject.ProjTemplate.AuEmployeesAzure).DataStore(VNDataStore.DataStoreType.UserData).ExecuteQuery(builder);

                    if (ds != null)
                    {
                        var dt = ds.Tables[0];
                        if (dt.Rows.Count > 0 && dt != null)
                        {
                            var dr = dt.Rows[0];
                            if (dr != null)
                            {
                                var orgid = VNDataRow.GetL(dr, "nOrganization");
                                if (orgid > 0)
                                {
                                    // ou is assigned before the organization name is read. If
                                    // reading the name throws, the catch leaves ou set while org
                                    // comes back as "".
                                    ou = VNDataRow.GetL(dr, "nID").ToString();
                                    org = _session.Organizations.Get(orgid).Name;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
            }
            return org;
        }
        /// <summary>
        /// Acts only when the Supervisor column is empty and the rule maps ExternalID. It takes the
        /// user id from that ExternalID column, asks Graph for the user's manager, and writes the
        /// manager's DisplayName. When no manager comes back, the column is left empty.
        /// </summary>
        private void ConvertRecordField_Supervisor(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            // _failedManagerLookups counts failed supervisor lookups that ended in the outer catch. Once two
            // have failed in a row, supervisor lookup is skipped for every later record this
            // converter handles. A successful lookup resets the count to 0. For example, after
            // fail, fail the count is 2 and the lookup stops; after fail, success, fail it is only
            // 1.
            if (_failedManagerLookups < 2)
            {

                try
                {
                    if (col != null && record != null)
                    {
                        var mf = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                        if (mappedField != null && mf != null && MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "")
                        {
                            string uname = "";
                            string uid = MqCenUtils.IfNull(record.VNDataRow.DataRow[mf.ExternalFieldName]);
                            if (uid != "")
                            {
                                try
                                {

                                    var manager = GetManager(uid);
                                    if (manager != null)
                                    {
                                        uname = manager.DisplayName;
                                        // The counter is reset only when a manager is returned. A
                                        // null result neither resets nor increases it.
                                        _failedManagerLookups = 0;
                                    }
                                }
                                catch
                                {
                                    // A failure inside GetManager is caught there and returns
                                    // null, so this path does not add to _failedManagerLookups.
                                    MqEventLog.LogInformation($"User {uid} doesn't have a manager", MqEventLog.EventLogLevel.Errors);
                                }
                            }
                            if (uname != "")
                            {
                                record.VNDataRow.DataRow[mappedField.ExternalFieldName] = uname;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CriticalErrorsOnly);
                    // Only exceptions raised outside GetManager's own handling reach this point,
                    // for example reading a column name the row does not have, which DataRow
                    // rejects with an exception.
                    _failedManagerLookups++;
                }
            }
        }

        /// <summary>
        /// Blocks on the Graph manager request through Connector.WaitForTask, and saves any
        /// non-blank text it returns to the rule as errors. The result is used only when the task
        /// ran to completion; otherwise null is returned. If the manager object is not a User, the
        /// cast throws, and the exception is logged and null is returned.
        /// </summary>
        private User GetManager(string uid)
        {
            User user = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    var task = _client.Users[uid].Manager.Request().GetAsync();
                    var res = Connector.WaitForTask(task, null);
                    if (!string.IsNullOrWhiteSpace(res))
                    {
                        AzureImporter.SaveErrorsToRule(_importRule, $"GetManager errors:{res}");
                    }

                    if (task.Status == TaskStatus.RanToCompletion) user = (User)task.Result;

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return user;
        }


    }
}
