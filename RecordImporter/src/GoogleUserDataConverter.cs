/*
 * Converts Google directory users into import rows and user-account records for one import rule,
 * along two paths that share the rule, the session and the directory service. On the row path,
 * LoadRequiredMappedFields declares the columns, ConvertSourceValueToDataRowColumn fills them from
 * selected User properties, and ConvertMappedDataRowColumn adds groups for the organizational unit
 * before passing every column to a UserDataConverter. ValidateAddDataRow decides which users
 * become rows by checking groups and a stored user query. On the page path, GetPageToImport keeps
 * the current Users page in _page, and AfterPageImport reads its next-page token to request the
 * following page. ImportOne lazily creates one UserImportRule that AfterFinishImport later uses to
 * update groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using MqCenCore;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Admin.Directory.directory_v1;
using MqUtilsNET;


namespace RecordImporter
{
    /// <summary>
    /// Serves both as a row converter and as an entity converter from a Google User to a
    /// UserAccountBase; both roles read the same _importRule and _directorySvc fields.
    /// </summary>
    public class GoogleUserDataConverter : IImportRecordConverter, IExternalEntityConverter<User, UserAccountBase, object>
    {
        private MqCensusSessionCore _session;
        private ImportRule _importRule = null;
        /// <summary>
        /// Built on first read of RequiredMappedFields and then reused, so it reflects the import
        /// rule as it was at that moment.
        /// </summary>
        private List<MappedField> _requiredMappedFields;
        /// <summary>
        /// Passed to every group lookup and to nothing else here; BeforeStartImport reports false
        /// when it is null.
        /// </summary>
        private DirectoryService _directorySvc;
        private string _mainDomain;
        /// <summary>
        /// These constants are compared with PropertyInfo.Name in
        /// ConvertSourceValueToDataRowColumn, so each must equal the exact User property name it
        /// handles.
        /// </summary>
        private const string PROP_NAME = "Name";
        private const string PROP_ADDRESSES = "Addresses";
        private const string PROP_EXT_IDS = "ExternalIds";
        private const string PROP_PHONES = "Phones";
        private const string PROP_LOCATIONS = "Locations";
        private const string PROP_ORGANIZATIONS = "Organizations";
        /// <summary>
        /// Handles the generic conversion of each mapped column once the Google-specific steps have
        /// run.
        /// </summary>
        private UserDataConverter _userDataConverter;

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule rule, DirectoryService directorySvc)
        {
            this._session = session;
            this._importRule = rule;
            this._directorySvc = directorySvc;
            // The inner converter gets the same session and the rule as it was at construction;
            // the ImportRule setter later replaces only this class's field.
            this._userDataConverter = new UserDataConverter(this._session);
            this._userDataConverter.ImportRule = this._importRule;
        }

        /// <summary>
        /// Does nothing unless the column, the row and the field are all given, and it logs any
        /// exception instead of throwing it. The raw value is logged before and after conversion so
        /// that changes made by the inner converter are visible.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MqCenCore.MappedDataRow mappedRow, MqCenCore.MappedField mappedField)
        {
            try
            {
                if (col != null && mappedRow != null && mappedField != null)
                {
                    // Indexing the row by ExternalFieldName throws when the row has no such
                    // column; the catch below logs that case.
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(mappedRow.VNDataRow.DataRow[mappedField.ExternalFieldName]));

                    //special convert cases
                    if (mappedField.FieldID== UserAccount.DtsFields.Organizational_Unit.ID)
                    {
                        this.ConvertRecordField_Groups(col, mappedRow, mappedField, _importRule);
                    }

                    // Every mapped field, including the organizational unit, still goes through
                    // the generic converter after any special case.
                    this._userDataConverter.ConvertMappedDataRowColumn(col, mappedRow, mappedField);
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(mappedRow.VNDataRow.DataRow[mappedField.ExternalFieldName]));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Find and set the Groups by comparing the OrganizationUnit Mapping with the "Split Units For Groups" field in the Google Directory Import Rule
        /// </summary>
        /// <param name="col"></param>
        /// <param name="record"></param>
        /// <param name="mappedField"></param>
        private void ConvertRecordField_Groups(DataColumn col, MqCenCore.MappedDataRow record, MqCenCore.MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    GoogleUser gUs = new GoogleUser();
                    // The organizational unit and the external ID are read from the record itself;
                    // col is only checked for null.
                    string groups = gUs.GetVZGroups(record.Get(UserAccount.DtsFields.Organizational_Unit), record.Get(UserAccount.DtsFields.ExternalID), rule, this._directorySvc);
                    if(groups != "")
                    {
                        record.Set(UserAccount.DtsFields.Groups, groups);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        /// <summary>
        /// The list depends on the rule's Department option and on whether the rule maps Location,
        /// so both settings are fixed on the first read.
        /// </summary>
        public List<MappedField> RequiredMappedFields
        {
            get
            {
                if (this._requiredMappedFields == null)
                {
                    this._requiredMappedFields = this.LoadRequiredMappedFields();
                }

                return _requiredMappedFields;
            }
        }

        public ImportRule ImportRule
        {
            get
            {
                return _importRule;
            }
            set
            {
                // Replaces only this field; the UserDataConverter keeps the rule it was given in
                // the constructor.
                this._importRule = value;
            }
        }

        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }

        /// <summary>
        /// Each entry pairs a column name in the converted row with a target field. Most columns
        /// use the target field's own Name, which is the column that
        /// ConvertSourceValueToDataRowColumn writes. "Id", "PrimaryEmail", "LastLoginTime",
        /// "OrgUnitPath" and "Notes" are User property names that the switch in that method does
        /// not handle itself.
        /// </summary>
        private List<MappedField> LoadRequiredMappedFields()
        {
            List<MappedField> res = new List<MappedField>();
            MappedField mf;

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = "Id";
            mf.FieldID = UserAccount.DtsFields.ExternalID.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.First_Name.Name;
            mf.FieldID = UserAccount.DtsFields.First_Name.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Last_Name.Name;
            mf.FieldID = UserAccount.DtsFields.Last_Name.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Country.Name;
            mf.FieldID = UserAccount.DtsFields.Country.ID;
            // CreateChoiceValIfMissing is set unconditionally for Country, StateProv, JobTitle and
            // Organizational_Unit; Department's value depends on the rule, as set below.
            mf.CreateChoiceValIfMissing = true;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.StateProv.Name;
            mf.FieldID = UserAccount.DtsFields.StateProv.ID;
            mf.CreateChoiceValIfMissing = true;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.PostalCode.Name;
            mf.FieldID = UserAccount.DtsFields.PostalCode.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.City.Name;
            mf.FieldID = UserAccount.DtsFields.City.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.StreetAddress_1.Name;
            mf.FieldID = UserAccount.DtsFields.StreetAddress_1.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.Name;
            mf.FieldID = UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Phone_1.Name;
            mf.FieldID = UserAccount.DtsFields.Phone_1.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Phone_2.Name;
            mf.FieldID = UserAccount.DtsFields.Phone_2.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Phone_3.Name;
            mf.FieldID = UserAccount.DtsFields.Phone_3.ID;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Department.Name;
            mf.FieldID = UserAccount.DtsFields.Department.ID;
            // Only the value Yes of the rule's AddNewUserDepts turns the flag on; any other stored
            // value, including an unset one, leaves it off.
            if (_importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.AddNewUserDepts) == (long)MqUtilsNET.YesNo.Values.Yes)
            {
                mf.CreateChoiceValIfMissing = true;
            }
            else
            {
                mf.CreateChoiceValIfMissing = false;
            }
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.JobTitle.Name;
            mf.FieldID = UserAccount.DtsFields.JobTitle.ID;
            mf.CreateChoiceValIfMissing = true;
            res.Add(mf);

            mf = new MappedField(this._session, _importRule.ID);
            mf.ExternalFieldName = UserAccount.DtsFields.Groups.Name;
            mf.FieldID = UserAccount.DtsFields.Groups.ID;
            res.Add(mf);

            mf = new MappedField(this._session, this._importRule.ID);
            // The same "PrimaryEmail" column feeds both Email_1 and UserName, so a user's user
            // name is set to their primary e-mail address.
            mf.ExternalFieldName = "PrimaryEmail";
            mf.FieldID = UserAccount.DtsFields.Email_1.ID;
            res.Add(mf);

            mf = new MappedField(this._session, this._importRule.ID);
            mf.ExternalFieldName = "PrimaryEmail";
            mf.FieldID = UserAccount.DtsFields.UserName.ID;
            res.Add(mf);

            mf = new MappedField(this._session, this._importRule.ID);
            mf.ExternalFieldName = "LastLoginTime";
            mf.FieldID = UserAccount.DtsFields.LastLogonTime.ID;
            res.Add(mf);

            mf = new MappedField(this._session, this._importRule.ID);
            mf.ExternalFieldName = "OrgUnitPath";
            mf.FieldID = UserAccount.DtsFields.Organizational_Unit.ID;
            mf.CreateChoiceValIfMissing = true;
            res.Add(mf);

            mf = new MappedField(this._session, this._importRule.ID);
            mf.ExternalFieldName = "Notes";
            mf.FieldID = UserAccount.DtsFields.Comments.ID;
            res.Add(mf);

            // ConvertGoogleUserLocations writes the Location column when the rule maps the Location field.
            if (this._importRule.MappedFields.Any(f => f.FieldID == UserAccount.DtsFields.Location.ID))
            {
                mf = new MappedField(this._session, this._importRule.ID);
                mf.ExternalFieldName = UserAccount.DtsFields.Location.Name;
                mf.FieldID = UserAccount.DtsFields.Location.ID;
                res.Add(mf);
            }

            return res;
        }

        /// <summary>
        /// Returns true for each of the six handled property names, even when the property holds
        /// nothing to copy, and returns false for any other name. If sourceObject is not a User,
        /// sourceUser is null, the first access throws, the catch logs it, and the method returns
        /// false. Because res is assigned only after the writes succeed, any failure also yields
        /// false.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            bool res = false;
            try
            {
                User sourceUser = sourceObject as User;
                string name = property.Name;

                switch (name)
                {
                    case PROP_NAME:
                        // Each part is trimmed, and a missing part is stored as null; for example,
                        // a GivenName of " Ann " becomes "Ann". A null Name object throws and is
                        // logged.
                        convertedRow[UserAccount.DtsFields.Last_Name.Name] = sourceUser.Name.FamilyName != null ? sourceUser.Name.FamilyName.Trim() : null;
                        convertedRow[UserAccount.DtsFields.First_Name.Name] = sourceUser.Name.GivenName != null ? sourceUser.Name.GivenName.Trim() : null;
                        res = true;
                        break;
                    case PROP_ADDRESSES:
                        if (sourceUser.Addresses != null && sourceUser.Addresses.Count > 0)
                        {
                            // The address used is the first one whose Primary is true, and
                            // otherwise the first in the list. For example, with [home (Primary
                            // null), work (Primary true)], the work address is used.
                            UserAddress primaryAddress = sourceUser.Addresses.FirstOrDefault(a => a.Primary == true);
                            if (primaryAddress == null)
                            {
                                primaryAddress = sourceUser.Addresses[0];
                            }
                            convertedRow[UserAccount.DtsFields.Country.Name] = primaryAddress.Country != null ? primaryAddress.Country.Trim() : null;
                            convertedRow[UserAccount.DtsFields.StateProv.Name] = primaryAddress.Region != null ? primaryAddress.Region.Trim() : null;
                            convertedRow[UserAccount.DtsFields.PostalCode.Name] = primaryAddress.PostalCode != null ? primaryAddress.PostalCode.Trim() : null;
                            convertedRow[UserAccount.DtsFields.City.Name] = primaryAddress.Locality != null ? primaryAddress.Locality.Trim() : null;
                            convertedRow[UserAccount.DtsFields.StreetAddress_1.Name] = primaryAddress.StreetAddress != null ? primaryAddress.StreetAddress.Trim() : null;

                        }
                        // Also true when there are no addresses, in which case the address columns
                        // are left as they were.
                        res = true;
                        break;
                    case PROP_ORGANIZATIONS:
                        if (sourceUser.Organizations != null && sourceUser.Organizations.Count > 0)
                        {
                            // Chosen with the same rule as the address: the first organization
                            // marked Primary, else the first in the list.
                            var primaryOrg = sourceUser.Organizations.FirstOrDefault(a => a.Primary == true);
                            if (primaryOrg == null)
                            {
                                primaryOrg = sourceUser.Organizations[0];
                            }
                            convertedRow[UserAccount.DtsFields.Department.Name] = primaryOrg.Department != null ? primaryOrg.Department.Trim() : null;
                            convertedRow[UserAccount.DtsFields.JobTitle.Name] = primaryOrg.Title != null ? primaryOrg.Title.Trim() : null;
                        }
                        res = true;
                        break;
                    case PROP_EXT_IDS:
                        if (sourceUser.ExternalIds != null && sourceUser.ExternalIds.Count > 0)
                        {
                            foreach (var ext in sourceUser.ExternalIds)
                            {
                                // Only entries of type "organization" count; each non-blank one
                                // overwrites the column, so with "A1" then "B2" the stored value
                                // is "B2".
                                if (ext.Type == "organization")
                                {
                                    string empId = ext.Value;
                                    if (!string.IsNullOrWhiteSpace(empId))
                                    {
                                        convertedRow[UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.Name] = empId.Trim();
                                    }
                                }
                            }
                        }
                        res = true;
                        break;
                    case PROP_PHONES:
                        if (sourceUser.Phones != null && sourceUser.Phones.Count > 0)
                        {
                            // Phones are copied in list order, the first three into Phone_1 to
                            // Phone_3, without trimming and without regard to any primary flag;
                            // any further phones are ignored.
                            convertedRow[UserAccount.DtsFields.Phone_1.Name] = sourceUser.Phones[0].Value;
                            if (sourceUser.Phones.Count > 1)
                            {
                                convertedRow[UserAccount.DtsFields.Phone_2.Name] = sourceUser.Phones[1].Value;
                            }
                            if (sourceUser.Phones.Count > 2)
                            {
                                convertedRow[UserAccount.DtsFields.Phone_3.Name] = sourceUser.Phones[2].Value;
                            }
                        }
                        res = true;
                        break;
                    case PROP_LOCATIONS:
                        // Writes the Location column only when the rule maps Location and a
                        // matching location is found.
                        this.ConvertGoogleUserLocations(sourceUser, convertedRow);
                        res = true;
                        break;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // Placeholder texts stand in for any argument that is null, so the context line
                // can still be built; the exception is logged once alone and once with this
                // context.
                string pName = " no property ";
                string sourceType = " no source object ";
                string cRow = " no converted row ";
                if (property != null)
                {
                    pName = property.Name;
                }
                if (sourceObject != null)
                {
                    sourceType = sourceObject.ToString();
                }
                if (convertedRow != null)
                {
                    cRow = ", convertedRow is not null";
                }
                MqEventLog.LogError(e + ", Property Name:" + pName + ", Source object type:" + sourceType + cRow);
            }

            return res;
        }
        /// <summary>
        /// Returns true only when the Archived check passes, the group lookup gives a non-empty
        /// string and ShouldBeSynchronized agrees. If the Archived flag, read through
        /// MqCenUtils.IfNullBoolean, comes back true, nothing is logged and the method returns
        /// false. Any exception also gives false.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            bool shouldAdd = false;
            try
            {
                User gUser = sourceObject as User;

                if (!MqCenUtils.IfNullBoolean(gUser.Archived))
                {
                    GoogleUser gUs = new GoogleUser();
                    string groups = gUs.GetVZGroups(gUser.OrgUnitPath, gUser.Id, this._importRule, this._directorySvc);
                    if (!string.IsNullOrEmpty(groups))
                    {
                        shouldAdd = true;
                    }
                    // The query count runs only for users that already have groups, which saves a
                    // query for everyone else.
                    if (shouldAdd)
                    {
                        shouldAdd = this.ShouldBeSynchronized(gUser);
                    }

                    if (shouldAdd)
                    {
                        MqEventLog.LogInformation("The user: " + gUser.Id + ", Email: " + gUser.PrimaryEmail + " will be synchronized with VIZOR.");
                    }
                    else
                    {
                        MqEventLog.LogInformation("The user: " + gUser.Id + ", Email: " + gUser.PrimaryEmail + " will NOT be synchronized with VIZOR.");
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return shouldAdd;
        }

        /// <summary>
        /// The UserDataConverter can convert all locations of a user individually, however it can only save out one location in DTS. 
        /// Based on the Primary property of each location, we have to decide which one will be saved to DTS.
        /// </summary>
        /// <param name="gUser"></param>
        /// <param name="convertedRow"></param>
        private void ConvertGoogleUserLocations(User gUser, DataRow convertedRow)
        {
            string log = "Resolving the location of user: " + gUser.PrimaryEmail;
            try
            {
                // The mapped field serves two purposes: its presence gates the whole conversion,
                // and its CreateChoiceValIfMissing flag is passed on to the location matcher.
                MappedField mf = this._importRule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Location.ID);
                if (gUser.Locations != null && mf != null)
                {
                    log += "\nRaw Locations list: " + gUser.Locations.ToString();

                    var locations = MqUtilsNET.VNString.JSON_Deserialize<IList<UserLocation>>(gUser.Locations.ToString());
                    if (locations != null && locations.Count > 0)
                    {
                        log += "\nGetting the first location...";
                        var location = locations[0];
                        log += "\nBuilding " + location.BuildingId;

                        CyneZo.Field fl = this._session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                        MqUtilsNET.LocationBase locationBase = new MqUtilsNET.LocationBase();
                        // The country comes from the rule's organization through ResolveCountry
                        // and not from the user's location entry.
                        locationBase.Country = this.ResolveCountry();
                        locationBase.City = location.Area;
                        // An area of "desk", in any letter case, is cleared to an empty city; for
                        // example, "Desk" becomes "".
                        if (locationBase.City != null && locationBase.City.ToLower() == "desk")
                        {
                            locationBase.City = "";
                        }
                        locationBase.Building_School = location.BuildingId;
                        locationBase.Floor = location.FloorName;
                        locationBase.Room = location.FloorSection;
                        locationBase.RoomSubLocation = location.DeskCode;

                        VNLocation vnLocation = null;
                        // When the users project has no Location field, no matching is attempted
                        // and the step is logged as no match.
                        if (fl != null)
                        {
                            vnLocation = this._session.Locations.FindBestMatchFromExternalLocation(locationBase, fl, mf.CreateChoiceValIfMissing);
                        }
                        if (vnLocation != null)
                        {
                            convertedRow[UserAccount.DtsFields.Location.Name] = vnLocation.ResolveFullName();
                        }
                        else
                        {
                            log += "\nNo valid location could be matched.";
                        }
                    }
                    else
                    {
                        log += "\nNo locations found.";
                    }
                }
                else
                {
                    log += "\nNo locations found.";
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(log);
        }

        /// <summary>
        /// Get the country from the Google Organization's Location Name 
        /// </summary>
        /// <returns>The short country name parsed from the organization's country, otherwise "USA"</returns>
        private string ResolveCountry()
        {
            string log = "";
            string country = "USA";

            try
            {
                if (this._importRule.Organization != null)
                {
                    string locationStr = this._importRule.Organization.ResolveCountry();
                    log += "The location name of the Google organization is [" + locationStr + "]";

                    if (!string.IsNullOrEmpty(locationStr))
                    {
                        country = VNLocation.ParseShortName(locationStr, VNLocation.LevelEnum.Country);
                        log += "] ... converted to [" + country + "]";
                    }
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            MqEventLog.LogInformation(log);
            return country;
        }

        /// <summary>
        /// Specify on the MQ Query 49 if all the users should be synchronized with VIZOR. If not, only the users with ExternalID in the query's result will be synchronized
        /// </summary>
        /// <param name="user"> Google User</param>
        /// <returns></returns>
        private bool ShouldBeSynchronized(User user)
        {
            bool exist = true;
            VNQuery q = this._session.Projects.Get(VNProject.ProjTemplate.User).Queries.Get(49); //Users to import GSuite

            if (q != null && q.ConditionExpressions.Count > 0)
            {
                long count = q.ANDConditionFieldEqualsValue(UserAccount.DtsFields.ExternalID, user.Id).GetCount();
                if (count > 0)
                {
                    exist = true;
                    MqEventLog.LogInformation("The item: " + user.Id + " is in the query to import => continue checking if it will be imported into VIZOR.");
                }
                else
                {
                    MqEventLog.LogInformation("The item: " + user.Id + " is not in the query to import =>it will NOT be synchronized in VIZOR.");
                    exist = false;
                }
            }
            return exist;
        }

        #region IExternalEntityConverter<SourceType, TargetType, AdditionalParamsType>
        /// <summary>
        /// Adds up to three values to AdditionalData: a location, only when the rule's
        /// ImportLocations is Yes and a name is found; the thumbnail URL, when there is one; and a
        /// status. Errors are logged and not thrown.
        /// </summary>
        public bool FillSpecificData(User sourceObj, UserAccountBase targetObject)
        {
            bool res = false;

            try
            {
                string location;
                if(this._importRule.DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.ImportLocations) == MqUtilsNET.YesNo.Values.Yes)
                {
                    location = GetLocationFromGoogleUserLocations(sourceObj);
                    if (!string.IsNullOrEmpty(location) && location != "<None>".ToLower())
                    {
                        targetObject.AdditionalData.Add(UserAccount.DtsFields.Location, location);
                    }
                }

                //DisplayPic
                if (sourceObj.ThumbnailPhotoUrl != null)
                {
                    targetObject.AdditionalData.Add(UserAccount.DtsFields.DisplayPic, sourceObj.ThumbnailPhotoUrl);
                }

                //Status
                if (sourceObj.Suspended == true)
                {
                    targetObject.AdditionalData.Add(UserAccount.DtsFields.Status, (int)UserAccount.Status.Closed); 
                }
                else if (sourceObj.Archived == true)
                {
                    targetObject.AdditionalData.Add(UserAccount.DtsFields.Status, (int)UserAccount.Status.Inactive); 
                }
                else
                {
                    targetObject.AdditionalData.Add(UserAccount.DtsFields.Status, (int)UserAccount.Status.Active); 
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return res;
        }
        #endregion
        /// <summary>
        /// Add the Locations property for each user ... but VIZOR only stores one location for each user (DTS)
        /// </summary>
        /// <param name="gUser"></param>
        /// <returns></returns>
        private string GetLocationFromGoogleUserLocations(User gUser)
        {
            string res = "";
            string log = "Resolving the location of user: " + gUser.PrimaryEmail;
            try
            {
                if (gUser.Locations != null)
                {
                    log += "\nRaw Locations list: " + gUser.Locations.ToString();

                    var locations = MqUtilsNET.VNString.JSON_Deserialize<IList<UserLocation>>(gUser.Locations.ToString());
                    if (locations != null && locations.Count > 0)
                    {
                        log += "\nGetting the first location...";
                        var location = locations[0];
                        log += "\nBuilding " + location.BuildingId;

                        CyneZo.Field fl = this._session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                        MqUtilsNET.LocationBase locationBase = new MqUtilsNET.LocationBase();
                        locationBase.Country = this.ResolveCountry();
                        locationBase.City = location.Area;
                        if (locationBase.City != null && locationBase.City.ToLower() == "desk")
                        {
                            locationBase.City = "";
                        }
                        locationBase.Building_School = location.BuildingId;
                        locationBase.Floor = location.FloorName;
                        locationBase.Room = location.FloorSection;
                        locationBase.RoomSubLocation = location.DeskCode;

                        VNLocation vnLocation = null;
                        if (fl != null)
                        {
                            vnLocation = this._session.Locations.FindBestMatchFromExternalLocation(locationBase, fl, false);
                        }
                        if (vnLocation != null)
                        {
                            res = vnLocation.ResolveFullName();
                        }
                        else
                        {
                            log += "\nNo valid location could be matched.";
                        }
                    }
                    else
                    {
                        log += "\nNo locations found.";
                    }
                }
                else
                {
                    log += "\nNo locations found.";
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(log);

            return res;
        }

        #region The rest of IExternalEntityConverter: the users imported page by page (GoogleUserImporter)
        /// <summary>
        /// Created by the first ImportOne call and reused for every later user and by
        /// AfterFinishImport.
        /// </summary>
        private UserImportRule _userImportRule;
        /// <summary>
        /// Holds the last Users page received: GetPageToImport sets it, and AfterPageImport reads
        /// its next-page token.
        /// </summary>
        private Users _page;

        /// <summary>
        /// The values every user gets: the rule's default values (set when the import starts).
        /// </summary>
        public FieldValueCollection AdditionalFieldValues { get; set; }

        /// <summary>
        /// Clears any page left over from an earlier run and loads the rule's default values for
        /// the process's project; it returns false when no directory service was given.
        /// </summary>
        public bool BeforeStartImport(ImportProcess<User, UserAccountBase, object> importProcess)
        {
            _page = null;
            AdditionalFieldValues = _importRule.GetDefaultValues(importProcess.Project);
            return _directorySvc != null;
        }

        /// <summary>
        /// The users of the page (param2, the Users that Google answered).
        /// </summary>
        public bool GetPageToImport(object param1, ref object param2, ref IList<User> nextPageToImport)
        {
            // Replaces the stored page only when param2 is a Users page; otherwise the previously
            // stored page's users are handed out again.
            if (param2 is Users users)
            {
                _page = users;
            }
            nextPageToImport = _page?.UsersValue;
            // False when no page is stored or the page carries no user list.
            return nextPageToImport != null;
        }

        /// <summary>
        /// Users the import can key on: with an ID and a primary e-mail. Which of them are imported is
        /// decided for each in ValidateAddDataRow.
        /// </summary>
        public bool ValidateAdd(User sourceObj, ImportProcess<User, UserAccountBase, object> importProcess)
        {
            // A null user gives false through the null-conditional check, without throwing.
            return !string.IsNullOrEmpty(sourceObj?.Id) && !string.IsNullOrEmpty(sourceObj.PrimaryEmail);
        }

        /// <summary>
        /// Adds or updates the user's account through the rule's user import, with this converter.
        /// </summary>
        public UserAccountBase ImportOne(User sourceObj, ImportProcess<User, UserAccountBase, object> importProcess)
        {
            // Hands this converter to the rule's user import, so the row-path methods above apply
            // to it. The instance is shared for the whole run.
            _userImportRule = _userImportRule ?? new UserImportRule(_session, _importRule) { CustomConverter = this };
            // Each user is synchronized as a one-item page.
            _userImportRule.SyncPage(new List<User> { sourceObj }, null);
            // The returned account is built from the source user and not read back: "Ann" and
            // "Lee" give "Ann Lee", and a null Name gives "" after trimming.
            return new UserAccountBase { Name = (sourceObj.Name?.GivenName + " " + sourceObj.Name?.FamilyName).Trim(), Email = sourceObj.PrimaryEmail, ExternalID = sourceObj.Id };
        }

        /// <summary>
        /// Asks Google for the next page (param1 is the request) into param2; false on the last page or
        /// when Google refused.
        /// </summary>
        public bool AfterPageImport(object param1, ref object param2)
        {
            // Stops when the stored page has no next-page token or when param1 is not a user list
            // request.
            if (string.IsNullOrEmpty(_page?.NextPageToken) || !(param1 is UsersResource.ListRequest request))
            {
                return false;
            }
            request.PageToken = _page.NextPageToken;
            // The response goes into param2, where the next GetPageToImport call picks it up. A
            // null response, or one flagged as not worth retrying, ends the paging.
            param2 = GoogleConnector.ExecuteRequest(request, _importRule, out bool doNotTryAgain);
            return param2 != null && !doNotTryAgain;
        }

        /// <summary>
        /// Google lists the users by their primary e-mail.
        /// </summary>
        public string GetCommonID(User sourceEntity)
        {
            return sourceEntity.PrimaryEmail;
        }

        public int GetExternalIDField()
        {
            // This is the field that the "Id" column feeds in LoadRequiredMappedFields.
            return UserAccount.DtsFields.ExternalID.ID;
        }

        /// <summary>
        /// Gives the imported users the groups found for them, when the rule updates groups from the source.
        /// </summary>
        public void AfterFinishImport(ImportProcess<User, UserAccountBase, object> importProcess)
        {
            // Does nothing when ImportOne never ran, because the user import rule is then still
            // null.
            _userImportRule?.UpdateGroups(_importRule);
        }
        #endregion
    }
}
