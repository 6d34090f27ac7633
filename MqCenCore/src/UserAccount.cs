using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A user account: a record (row of tblUser) of the session's users project.
    /// </summary>
    public class UserAccount
    {
        /// <summary>
        /// The kinds of account the finders can be limited to (the Security_Type field); AnyUser,
        /// AllTypes and all take every kind.
        /// </summary>
        public enum SecurityType
        {
            AnyUser = 0, AllTypes = 0, all = 0,
            REGULAR_USER = 1,
            Teacher = 2,
            STUDENT = 3,
            PARENT = 4,
            Personnel = 5,
            Tutorials_and_Roles = 6,
            Conflict_or_No_Security_Group = 7,
            /// <summary>An organization's account (see OrganizationCollection).</summary>
            Organization = 8
        }

        /// <summary>
        /// The employment status (the Employment_Status field): a user whose end has come is set
        /// Inactive; Closed is the status given from outside systems to closed accounts.
        /// </summary>
        public enum Status
        {
            Active = 1,
            Inactive = 2,
            Closed = 3
        }

        /// <summary>
        /// The same statuses, under the name the action engine uses.
        /// </summary>
        public enum UserAccountStatus
        {
            Active = 1,
            Inactive = 2,
            Closed = 3
        }

        /// <summary>
        /// The categories (IDs of the Category field's choices). Student and Employee are the names
        /// the importers write into their data with ToString, so they share no value with another name.
        /// </summary>
        public enum CategoryEnum
        {
            CAT_STUDENT = 1, ACCOUNT_CATEGORY_STUDENT = 1,
            CAT_STAFF = 2, ACCOUNT_CATEGORY_STAFF = 2,
            ACCOUNT_CATEGORY_TEACHER = 3,
            CAT_ADMIN = 4,
            Student = 101,
            Employee = 102
        }

        public class BuiltinUser
        {
            public BuiltinUser(string name)
            {
                Name = name;
            }

            public string Name { get; }
        }

        /// <summary>
        /// Accounts the program itself logs on with.
        /// </summary>
        public static class BuiltinUsers
        {
            public static readonly BuiltinUser VSupport = new BuiltinUser("VSupport");
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(2, "ExternalID");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(3, "Employment_Status");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(4, "ExternalID_PowerSchool");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(5, "ExternalID_Excel");
            public static readonly DeclaredDtsField ExternalID_OneRoster = new DeclaredDtsField(6, "ExternalID_OneRoster");
            public static readonly DeclaredDtsField Authentication = new DeclaredDtsField(7, "Authentication");
            public static readonly DeclaredDtsField Can_Log_In = new DeclaredDtsField(8, "Can_Log_In");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(9, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(10, "Last_Imported_Time");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(11, "IntegrationSource");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(12, "Location");
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(13, "Lunch_ID");
            public static readonly DeclaredDtsField IDWithinOrganization_EmployeeID_StudentID = new DeclaredDtsField(14, "IDWithinOrganization_EmployeeID_StudentID");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(15, "Email_1");
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(16, "Full_Name");
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(17, "UserName");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(18, "First_Name");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(19, "Last_Name");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(20, "Grade_Level");
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(21, "Homeroom_Teacher");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(22, "Category");
            public static readonly DeclaredDtsField DisplayPic = new DeclaredDtsField(23, "DisplayPic");
            public static readonly DeclaredDtsField NumberOfRepairs = new DeclaredDtsField(24, "NumberOfRepairs");
            public static readonly DeclaredDtsField Country = new DeclaredDtsField(25, "Country");
            public static readonly DeclaredDtsField StateProv = new DeclaredDtsField(26, "StateProv");
            public static readonly DeclaredDtsField Department = new DeclaredDtsField(27, "Department");
            public static readonly DeclaredDtsField PostalCode = new DeclaredDtsField(28, "PostalCode");
            public static readonly DeclaredDtsField City = new DeclaredDtsField(29, "City");
            public static readonly DeclaredDtsField StreetAddress_1 = new DeclaredDtsField(30, "StreetAddress_1");
            public static readonly DeclaredDtsField Phone_1 = new DeclaredDtsField(31, "Phone_1");
            public static readonly DeclaredDtsField Phone_2 = new DeclaredDtsField(32, "Phone_2");
            public static readonly DeclaredDtsField Phone_3 = new DeclaredDtsField(33, "Phone_3");
            public static readonly DeclaredDtsField JobTitle = new DeclaredDtsField(34, "JobTitle");
            public static readonly DeclaredDtsField Groups = new DeclaredDtsField(35, "Groups");
            public static readonly DeclaredDtsField Email_2 = new DeclaredDtsField(36, "Email_2");
            public static readonly DeclaredDtsField UserName_Alt = new DeclaredDtsField(37, "UserName_Alt");
            public static readonly DeclaredDtsField LastLogonTime = new DeclaredDtsField(38, "LastLogonTime");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(39, "Organization");
            public static readonly DeclaredDtsField Comments = new DeclaredDtsField(40, "Comments");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(41, "Organizational_Unit");
            public static readonly DeclaredDtsField Supervisor = new DeclaredDtsField(42, "Supervisor");
            public static readonly DeclaredDtsField Gender = new DeclaredDtsField(43, "Gender");
            public static readonly DeclaredDtsField Email_3 = new DeclaredDtsField(44, "Email_3");
            public static readonly DeclaredDtsField Email_4 = new DeclaredDtsField(45, "Email_4");
            public static readonly DeclaredDtsField Email_5 = new DeclaredDtsField(46, "Email_5");
            public static readonly DeclaredDtsField Email_ContactTab = new DeclaredDtsField(47, "Email_ContactTab");
            public static readonly DeclaredDtsField Email_InfoTab = new DeclaredDtsField(48, "Email_InfoTab");
            public static readonly DeclaredDtsField Email_UserInfoTab = new DeclaredDtsField(49, "Email_UserInfoTab");
            public static readonly DeclaredDtsField End_Date = new DeclaredDtsField(50, "End_Date");
            public static readonly DeclaredDtsField End_Time = new DeclaredDtsField(51, "End_Time");
            public static readonly DeclaredDtsField Security_Type = new DeclaredDtsField(52, "Security_Type");
            /// <summary>Yes (1) for a user whose last logon is long past (see UserMaintenance).</summary>
            public static readonly DeclaredDtsField NeedsAttention_NotSeenRecently = new DeclaredDtsField(53, "NeedsAttention_NotSeenRecently");
            // An organization's KPIs: its users and its assets.
            public static readonly DeclaredDtsField Number_Of_Users = new DeclaredDtsField(54, "Number_Of_Users");
            public static readonly DeclaredDtsField Number_Of_Assets = new DeclaredDtsField(55, "Number_Of_Assets");
        }

        public UserAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            DtsRecUser = new DtsRecord(session, session.Projects.GetUsersProject(), id);
        }

        public int ID { get; }
        public DtsRecord DtsRecUser { get; }
        public string Name => DtsRecUser.GetFieldValueS(DtsFields.Full_Name);
        public string ExternalID => DtsRecUser.GetFieldValueS(DtsFields.ExternalID);
        public string ExternalIDExcel => DtsRecUser.GetFieldValueS(DtsFields.ExternalID_Excel);
        public string ExternalIDOneRoster => DtsRecUser.GetFieldValueS(DtsFields.ExternalID_OneRoster);

        /// <summary>
        /// The names of the user's groups (the Groups field, names separated by ';').
        /// </summary>
        public List<string> Groups => new MultiChoiceValues(DtsRecUser.GetFieldValueS(DtsFields.Groups)).Values;

        /// <summary>
        /// Ends the account: the user can no longer log in. His status and records stay.
        /// </summary>
        public bool Terminate()
        {
            MqEventLog.LogInformation("Terminating the account of the user " + this);
            return DtsRecUser.UpdateField(DtsFields.Can_Log_In, (int)YesNo.Values.No);
        }

        /// <summary>
        /// The IDs of the assets allocated to the user, of that asset type (0 for any type).
        /// </summary>
        public int[] GetAssignedAssetIDs(int assetType)
        {
            VNProject assets = DtsRecUser.Project.Session.Projects.GetResourcesProject();
            string sql = "SELECT [" + Asset.FLD_ID + "] FROM " + MqCenUtils.BracketString(assets.MainDataTable) + " WHERE [" + Asset.DtsFields.Allocated_To_Person.Name + "] = @p0 AND [" +
                Asset.DtsFields.UsageType.Name + "] = @p1" + (assetType > 0 ? " AND [" + Asset.DtsFields.AssetType.Name + "] = @p2" : "") + " ORDER BY [" + Asset.FLD_ID + "]";
            return assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(sql, ID, (int)Asset.UsageEnum.Asset, assetType).Tables[0].Rows
                .Cast<System.Data.DataRow>().Select(row => MqCenUtils.IfNullL(row[0])).ToArray();
        }

        /// <summary>
        /// Adds the groups the user is not in yet.
        /// </summary>
        public bool AddToGroups(string[] groups)
        {
            return SyncGroupsWithList(Groups.Concat(groups ?? new string[0]).ToList());
        }

        /// <summary>
        /// Makes the user's groups those of the list.
        /// </summary>
        public bool SyncGroupsWithList(List<string> groups)
        {
            MultiChoiceValues values = new MultiChoiceValues();
            foreach (string group in groups.Where(g => !string.IsNullOrWhiteSpace(g)))
            {
                values.Add(group.Trim());
            }
            return DtsRecUser.UpdateField(DtsFields.Groups, values.GetValue());
        }

        /// <summary>
        /// The gender as the Gender field's choices name it: M or male gives Male, F or female Female;
        /// other text stays as it is.
        /// </summary>
        public static string GetGender(string value)
        {
            string text = (value ?? "").Trim().ToLowerInvariant();
            return text == "m" || text == "male" ? "Male" : text == "f" || text == "female" ? "Female" : value;
        }

        public override string ToString()
        {
            return Name + " (" + ID + ")";
        }
    }
}
