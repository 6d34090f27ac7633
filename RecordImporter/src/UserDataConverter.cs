/*
 * Rewrites the mapped columns of an imported user row in place, turning source text into the
 * values the user fields expect. ConvertMappedDataRow wraps the row and calls
 * ConvertMappedDataRowColumn for each mapped field of ImportRule. That method sends location,
 * department, job title, gender, email, grade level and homeroom teacher fields to their own
 * conversion, then runs the choice-alias step. The location, department, job title and choice
 * steps store source-to-result pairs through the inherited LookupMatch and AddMatch, so a value
 * that repeats is resolved once per converter instance. Location, department and job title can
 * create records in the session when a value is missing.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using CyneZo;
using RecordImporter;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace RecordImporter{
    /// <summary>
    /// Cached matches live as long as this instance, so all rows converted by the same instance
    /// share them.
    /// </summary>
    class UserDataConverter : DataConverterMatchCache, IImportRecordConverter
    {
        public List<MappedField> RequiredMappedFields  { get; set; }
        public bool ConvertPropertiesInLowerLevels { get { return false; } }
        /// <summary>
        /// Must be set before ConvertMappedDataRow or a location conversion runs. Its MappedFields
        /// drive the column loop and tell the location step which column to read.
        /// </summary>
        public ImportRule ImportRule { get; set; }

        private MqCensusSessionCore _session;

        /// <summary>
        /// Keeps the choice step's cached matches apart from those of the conversions before it.
        /// </summary>
        private const string CHOICE_MATCH = "Choice:";

        public UserDataConverter(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The interface form passes no catalog, so location text goes straight to matching without
        /// the ID-to-name replacement.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField) {
            this.ConvertMappedDataRowColumn(col, record, mappedField, null);
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField, Dictionary<int, string> locationsMappedCatalog = null)
        {
            try
            {
                // Nothing is converted when the column, the record or its underlying DataRow is
                // null.
                if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
                {
                    MqEventLog.LogInformation("Before convert," + "[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));
                    // The cases are tried in order and the first matching field ID wins. A field
                    // that matches none of them only gets the choice step.
                    switch (mappedField.FieldID)
                    {
                        // The location step ignores col and mappedField. It finds the location
                        // column again from the rule.
                        case var someVal when someVal == UserAccount.DtsFields.Location.ID:
                            ConvertRecordField_Location(record.VNDataRow.DataRow, this.ImportRule, locationsMappedCatalog);
                            break;
                        case var someVal when someVal == UserAccount.DtsFields.Department.ID:
                            ConvertRecordField_Department(col, record, mappedField, this.ImportRule);
                            break;
                        case var someVal when someVal == UserAccount.DtsFields.JobTitle.ID:
                            ConvertRecordField_Job(col, record, mappedField, this.ImportRule);
                            break;
                        case var someVal when someVal == UserAccount.DtsFields.Gender.ID:
                            ConvertRecordField_Gender(col, record, mappedField);
                            break;
                        case var someVal when IsEmailField(someVal):
                            ConvertRecordField_email(col, record, mappedField);
                            break;
                        case var someVal when someVal == UserAccount.DtsFields.Grade_Level.ID:
                            ConvertRecordField_GradeLevel(col, record, mappedField);
                            break;
                        case var someVal when someVal == UserAccount.DtsFields.Homeroom_Teacher.ID:
                            ConvertRecordField_HomeRoomTeacher(col, record, mappedField);
                            break;

                    }

                    // This runs after the field's own step, so it sees that step's output, for
                    // example a location already turned into an ID.
                    this.ConvertMappedField_ChoiceValue(col, record, mappedField);
                    MqEventLog.LogInformation("After convert," + "[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]));
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The cell is trimmed and lower-cased for the lookup only. When a user is found the cell
        /// becomes that user's ID; otherwise the original, untrimmed text stays.
        /// </summary>
        private void ConvertRecordField_HomeRoomTeacher(DataColumn col, MappedDataRow record, MappedField mappedField) {
            try {
                if (col != null && record != null) {
                    string columnName = mappedField.ExternalFieldName;
                    string emailUserHome = MqCenUtils.IfNull(record.VNDataRow.DataRow[columnName]).Trim().ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(emailUserHome)) {
                        UserAccount userHome = this._session.UserAccounts.FindUserByEmailOrLastName(emailUserHome);
                        if (userHome != null) {
                            record.VNDataRow.DataRow[columnName] = userHome.ID;
                        } else {
                            MqEventLog.LogInformationDebug(string.Format("Tried to find:{0} as a valid user but failed", emailUserHome));
                        }
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        private void ConvertRecordField_GradeLevel(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                if (col != null && record != null)
                {
                    string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    int valueInt;
                    // A failed parse leaves valueInt at 0, which the range check then rejects.
                    int.TryParse(value, out valueInt);
                    // Only whole numbers 1 to 9 are padded. For example "7" is passed to
                    // AddLeadingZeros as 7, while "10", "0" or "abc" are left unchanged.
                    if (valueInt > 0 && valueInt< 10)
                    {
                        value = VNString.AddLeadingZeros(valueInt);
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                    }   
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// True for any of the eight user email field IDs, so all of them get the same
        /// lower-casing.
        /// </summary>
        private static bool IsEmailField(int fieldId)
        {
            return   fieldId == UserAccount.DtsFields.Email_1.ID ||
                    fieldId == UserAccount.DtsFields.Email_2.ID ||
                    fieldId == UserAccount.DtsFields.Email_3.ID ||
                    fieldId == UserAccount.DtsFields.Email_4.ID ||
                    fieldId == UserAccount.DtsFields.Email_5.ID ||
                    fieldId == UserAccount.DtsFields.Email_ContactTab.ID ||
                    fieldId ==UserAccount.DtsFields.Email_InfoTab.ID ||
                    fieldId == UserAccount.DtsFields.Email_UserInfoTab.ID;

        }

        /// <summary>
        /// Takes the location column from the rule's first Location mapping, resolves its text to a
        /// location ID and writes that ID back. When no location is found or created, it writes an
        /// empty string instead.
        /// </summary>
        private void ConvertRecordField_Location(DataRow row, ImportRule rule, Dictionary<int, string> locationsMappedCatalog = null)
        {
            try
            {
                MappedField locationMapped = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                if (locationMapped != null)
                {
                    string value = MqCenUtils.IfNull(row[locationMapped.ExternalFieldName]);
                    // An empty cell is left as it is and nothing is cached for it.
                    if (value != "")
                    {
                        string originalValue = value;
                        string log = "Before converting the location value = " + value;

                        if (locationsMappedCatalog != null)
                        {
                            // With a catalog, the cell must hold a positive school ID that is in
                            // the catalog. For example, "12" with catalog {12: "North"} becomes
                            // "North". The text "North" itself fails to parse and ends with an
                            // empty value.
                            int.TryParse(value, out int key);

                            value = string.Empty;
                            if (key > 0)
                            {
                                locationsMappedCatalog.TryGetValue(key, out string val);
                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    value = val;
                                }
                            }
                            log += "; Found in the PSSCHOOL file, replace with:" + value;
                        }
                        // After a successful catalog replacement, the building name becomes the
                        // cache key and the name logged on failure. When the catalog gave nothing,
                        // the raw cell text is kept for both.
                        if (!string.IsNullOrEmpty(value))
                            originalValue = value;//For the value to output in case of failing.
                        
                        // When LookupMatch reports a stored result for this column and text, it
                        // supplies value and the search and creation below are skipped.
                        if (!this.LookupMatch(locationMapped.ExternalFieldName, originalValue, ref value))
                        {
                            var locationsCollection = _session.Locations;
                            // The search order is: any key of an existing location, then
                            // FindMatchOrCreateInLevel (only when a catalog was given), then
                            // CreateLocation.
                            VNLocation match = locationsCollection.FirstWithAnyKey(value);

                            var locFld = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                            if (match == null && locationsMappedCatalog != null) {
                                MqEventLog.LogInformation("Looking by alias for " + value);
                                match = locationsCollection.FindMatchOrCreateInLevel(value, null, locFld, false, false);
                            }

                            if (match == null)
                            {
                                MqEventLog.LogInformation("Creating Location: " + value);
                                match = CreateLocation(value, locationMapped);
                            }

                            // Only a successful match is cached, so a failed lookup is tried again
                            // for the next row with the same text.
                            if (match != null)
                            {
                                value = match.ID.ToString();
                                this.AddMatch(locationMapped.ExternalFieldName, originalValue, value);
                            }
                            else
                            {
                                rule.Logger.LogInformation("Could not find a match for the location '" + value + "' rows so VIZOR can import them.", MqEventLog.EventLogLevel.LogAlways);
                                MqEventLog.LogInformation("No match found for location " + originalValue);

                                var missingLocation = new VNLocation(_session, ChoiceTable.ID_NotFound);
                                missingLocation.Name = originalValue;
                                // Clearing the value means the row is written with an empty
                                // location rather than the unresolved text.
                                value = "";
                            }
                        }
                        row[locationMapped.ExternalFieldName] = value;
                        MqEventLog.LogInformation(log + ".\nAfter conversion:" + value);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns null unless the mapping allows creating missing choice values and the text is
        /// not blank. Otherwise it resolves or creates the location, treating the text as a path.
        /// </summary>
        private VNLocation CreateLocation(string location, MappedField mappedLocField)
        {
            VNLocation yRet = null;
            if (mappedLocField != null && mappedLocField.CreateChoiceValIfMissing && !string.IsNullOrWhiteSpace(location))
            {
                yRet = _session.Locations.ResolveOrCreateFromPath(location);
            }
            return yRet;
        }

        /// <summary>
        /// Blank cells are left untouched. Other cells are lower-cased with the invariant culture
        /// and written back without trimming.
        /// </summary>
        private void ConvertRecordField_email(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                if (col != null && record != null)
                {
                    string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        value = value.ToLowerInvariant();
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

       
        /// <summary>
        /// Unlike most steps, this one always rewrites the cell. A blank value is written back
        /// unchanged and only the non-blank ones go through GetGender.
        /// </summary>
        private void ConvertRecordField_Gender(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                if (col != null && record != null)
                {
                    string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(string.Format("Found {0},", value));
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        value = UserAccount.GetGender(value);
                        sb.Append(string.Format("Changed to {0}", value));
                    }
                    MqEventLog.LogInformationDebug(sb);
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Runs only when the mapping allows creating missing values; otherwise the cell is
        /// untouched. A name that is not yet a department role is added and replaced by the ID that
        /// Add returns. An existing one keeps its text, and either outcome is cached.
        /// </summary>
        private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (value != "")
                    {
                        string originalValue = value;
                        if (!this.LookupMatch(mappedField.ExternalFieldName, originalValue, ref value))
                        {
                            RolesMgr rolesMgr = new RolesMgr(_session);
                            if (!rolesMgr.Exists(Role.Type.Department, value))
                            {
                                value = rolesMgr.Add(Role.Type.Department, value).ToString();
                            }
                            this.AddMatch(mappedField.ExternalFieldName, originalValue, value);
                        }
                    }

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Works like the department step but for user roles: a job title that is not yet a user
        /// role is added and replaced by the ID that Add returns.
        /// </summary>
        private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (value != "")
                    {
                        string originalValue = value;
                        if (!this.LookupMatch(mappedField.ExternalFieldName, originalValue, ref value))
                        {
                            RolesMgr rolesMgr = new RolesMgr(_session);
                            if (!rolesMgr.Exists(Role.Type.User, value))
                            {
                                value = rolesMgr.Add(Role.Type.User, value).ToString();
                            }
                            this.AddMatch(mappedField.ExternalFieldName, originalValue, value);
                        }
                    }

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Never converts from source objects; it always reports false.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Accepts every source object.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        /// <summary>
        /// For choice and multi-choice fields, replaces an alias with its choice name. A result
        /// number of 0 or -5555 keeps the source value; either way the result is cached for that
        /// column and value, apart from what the conversions before it cache for the column.
        /// </summary>
        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (col != null && record != null)
            {
                VNProject project = this._session.Projects.GetUsersProject();
                if (project != null)
                {
                    Field fld = project.Fields.GetField(mappedField.FieldID);
                    if (fld != null)
                    {
                        // A missing users project, a missing field or a field that is not a choice
                        // field leaves the cell as it is.
                        if ((fld.DataType == DataType.Choice) || (fld.DataType == DataType.MultiChoice))
                        {
                            string value = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                            if (value != "")
                            {
                                string originalValue = value;
                                if (!this.LookupMatch(CHOICE_MATCH + mappedField.ExternalFieldName, originalValue, ref value))
                                {
                                    int num;
                                    string name = fld.ChoiceValues.FirstNameFromAlias(value, out num);
                                    // An unknown alias stays as typed. That pass-through result is
                                    // cached too, so the alias lookup runs once per distinct text.
                                    if (num != 0 && num != ChoiceTable.ID_NotFound)
                                    {
                                        value = name;
                                    }
                                    this.AddMatch(CHOICE_MATCH + mappedField.ExternalFieldName, originalValue, value);
                                }
                            }
                            // The cell is rewritten even when nothing changed, and an empty cell
                            // is written back empty.
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the row once and converts every mapped field in the order of
        /// ImportRule.MappedFields, passing the catalog through to the location step. A null
        /// ImportRule is logged and converts nothing.
        /// </summary>
        public void ConvertMappedDataRow(DataRow row, DataColumnCollection columns, Dictionary<int, string> locationsMappedCatalog = null)
        {
            try
            {
                MappedDataRow mappedDataRow = new MappedDataRow(this.ImportRule.MappedFields, row);
                foreach (MappedField mappedField in this.ImportRule.MappedFields)
                {
                    DataColumn dataColumn = VNDataRow.GetDataColumn(mappedField.ExternalFieldName, columns);
                    this.ConvertMappedDataRowColumn(dataColumn, mappedDataRow, mappedField, locationsMappedCatalog);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
