using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The user accounts of a session (the records of its users project), found by their keys. Every
    /// finder gives null when no account matches or the key is empty.
    /// </summary>
    public class UserAccountCollection
    {
        public const string TBL_USER = "tblUser";

        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNProject Project => _session.Projects.GetUsersProject();

        public AccountManager AccountManager => new AccountManager(_session);

        private static string Col(DeclaredDtsField field)
        {
            return MqCenUtils.BracketString(field.Name);
        }

        /// <summary>
        /// "[a] = @p0 OR [b] = @p0 ..." for the fields.
        /// </summary>
        private static string AnyEquals(params DeclaredDtsField[] fields)
        {
            return "(" + string.Join(" OR ", fields.Select(f => Col(f) + " = @p0")) + ")";
        }

        private static readonly DeclaredDtsField[] Emails =
        {
            UserAccount.DtsFields.Email_1, UserAccount.DtsFields.Email_2, UserAccount.DtsFields.Email_3, UserAccount.DtsFields.Email_4, UserAccount.DtsFields.Email_5
        };

        /// <summary>
        /// The IDs of the accounts meeting the condition (its values are @p0, @p1, ...), of the kinds
        /// given: none, or AnyUser among them, takes every kind; an account without a kind has no
        /// security group (Conflict_or_No_Security_Group).
        /// </summary>
        private int[] FindIDs(string condition, UserAccount.SecurityType[] types, params object[] values)
        {
            string sql = "SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(Project.MainDataTable) + " WHERE " + condition;
            if (types != null && types.Length > 0 && !types.Contains(UserAccount.SecurityType.AnyUser))
            {
                sql += " AND (" + DtsRecordCollection.InParameters(Col(UserAccount.DtsFields.Security_Type), types.Length, values.Length) +
                    (types.Contains(UserAccount.SecurityType.Conflict_or_No_Security_Group) ? " OR " + Col(UserAccount.DtsFields.Security_Type) + " IS NULL)" : ")");
                values = values.Concat(types.Select(t => (object)(int)t)).ToArray();
            }
            return Project.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs(sql + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]", values);
        }

        private UserAccount First(string key, string condition, UserAccount.SecurityType[] types, params object[] values)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            int[] ids = FindIDs(condition, types, new object[] { key.Trim() }.Concat(values).ToArray());
            return ids.Length > 0 ? new UserAccount(_session, ids[0]) : null;
        }

        private static string InOrganization(int organizationID)
        {
            return organizationID > 0 ? " AND " + Col(UserAccount.DtsFields.Organization) + " = @p1" : "";
        }

        public UserAccount Get(int userID)
        {
            return Project.Records.Exists(userID) ? new UserAccount(_session, userID) : null;
        }

        /// <summary>
        /// By full name or user name.
        /// </summary>
        public UserAccount FirstWithName(string name, params UserAccount.SecurityType[] types)
        {
            return First(name, AnyEquals(UserAccount.DtsFields.Full_Name, UserAccount.DtsFields.UserName), types);
        }

        /// <summary>
        /// By any of the five e-mail addresses.
        /// </summary>
        public UserAccount FirstWithEmail(string email, params UserAccount.SecurityType[] types)
        {
            return First(email, AnyEquals(Emails), types);
        }

        /// <summary>
        /// By any of the user's e-mail addresses (see UserAccountBase.Emails), tried in order.
        /// </summary>
        public UserAccount FirstWithEmails(UserAccountBase user)
        {
            return user.Emails().Select(email => FirstWithEmail(email)).FirstOrDefault(account => account != null);
        }

        public UserAccount FirstWithExternalID(string externalID, params UserAccount.SecurityType[] types)
        {
            return First(externalID, AnyEquals(UserAccount.DtsFields.ExternalID), types);
        }

        public UserAccount FirstWithExternalID_PowerSchool(string externalID)
        {
            return First(externalID, AnyEquals(UserAccount.DtsFields.ExternalID_PowerSchool), null);
        }

        public UserAccount FirstWithExternalID_Excel(string externalID)
        {
            return First(externalID, AnyEquals(UserAccount.DtsFields.ExternalID_Excel), null);
        }

        public UserAccount FirstWithExternalID_OneRoster(string externalID)
        {
            return First(externalID, AnyEquals(UserAccount.DtsFields.ExternalID_OneRoster), null);
        }

        /// <summary>
        /// By the employee or student ID, within the organization when organizationID is above 0.
        /// </summary>
        public UserAccount FirstWithIDWithinOrganization(string idWithinOrganization, int organizationID)
        {
            return First(idWithinOrganization, AnyEquals(UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID) + InOrganization(organizationID), null, organizationID);
        }

        /// <summary>
        /// By user name, and the alternative user name when alsoAlternative is set.
        /// </summary>
        public UserAccount FirstWithLogonName(string logonName, bool alsoAlternative)
        {
            return First(logonName, alsoAlternative ? AnyEquals(UserAccount.DtsFields.UserName, UserAccount.DtsFields.UserName_Alt) : AnyEquals(UserAccount.DtsFields.UserName), null);
        }

        /// <summary>
        /// By a name the user logs on with (user names and e-mail addresses), within the organization
        /// when organizationID is above 0.
        /// </summary>
        public UserAccount FirstWithAnyLogonInOrganization(string logon, int organizationID)
        {
            return First(logon, AnyEquals(new[] { UserAccount.DtsFields.UserName, UserAccount.DtsFields.UserName_Alt }.Concat(Emails).ToArray()) + InOrganization(organizationID), null, organizationID);
        }

        public UserAccount FindUserByEmailOrLastName(string emailOrLastName)
        {
            return First(emailOrLastName, AnyEquals(UserAccount.DtsFields.Email_1, UserAccount.DtsFields.Last_Name), null);
        }

        /// <summary>
        /// By any key: the external IDs, user names, e-mail addresses, employee or student ID, full
        /// name, or the account's own ID when the key is a number.
        /// </summary>
        public UserAccount FirstWithAnyKey(string key, params UserAccount.SecurityType[] types)
        {
            DeclaredDtsField[] keys = new[] { UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.ExternalID_PowerSchool, UserAccount.DtsFields.ExternalID_Excel,
                UserAccount.DtsFields.ExternalID_OneRoster, UserAccount.DtsFields.UserName, UserAccount.DtsFields.UserName_Alt,
                UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID, UserAccount.DtsFields.Full_Name }.Concat(Emails).ToArray();
            int id = MqCenUtils.IfNullL(key);
            return First(key, "(" + AnyEquals(keys) + (id > 0 ? " OR [" + DtsRecordCollection.FLD_ID + "] = @p1" : "") + ")", types, id);
        }

        /// <summary>
        /// The users made Inactive whose end date lies between from and to: in tblUser with the setting
        /// MqEmploymentStatusMode 1, else in tblUser_Employment.
        /// </summary>
        public List<UserAccount> GetTerminated(DateTime from, DateTime to)
        {
            string ended = Col(UserAccount.DtsFields.End_Date) + " >= @p1 AND " + Col(UserAccount.DtsFields.End_Date) + " <= @p2";
            if (_session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MqEmploymentStatusMode) != "1")
            {
                ended = "[" + DtsRecordCollection.FLD_ID + "] IN (SELECT [" + DtsRecordCollection.FLD_ID + "] FROM [tblUser_Employment] WHERE " + ended + ")";
            }
            int[] ids = FindIDs(Col(UserAccount.DtsFields.Status) + " = @p0 AND " + ended, null, (int)UserAccount.UserAccountStatus.Inactive, from, to);
            return ids.Select(id => new UserAccount(_session, id)).ToList();
        }

        /// <summary>
        /// The e-mail address of the user with that ID, as "Full Name &lt;address&gt;"; a macro ID (see
        /// UserMacros) names no user and gives an empty text. See ResolveEmailAddressFromUserOrMacro.
        /// </summary>
        public string ResolveEmailAddressFromUserIDOrMacro(int userID, DtsRecord linkedRecord)
        {
            UserAccount user = userID > 0 ? Get(userID) : null;
            return user == null ? "" : ResolveEmailAddressFromUserOrMacro(user, linkedRecord);
        }

        /// <summary>
        /// The user's e-mail address (Email_1), as "Full Name &lt;address&gt;" when he has a name. An
        /// address that holds macros (%Column%) takes them from the linked record, where there is one.
        /// </summary>
        public string ResolveEmailAddressFromUserOrMacro(UserAccount user, DtsRecord linkedRecord)
        {
            string address = user.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Email_1);
            if (linkedRecord != null)
            {
                address = MqMacroHelper.Resolve(address, linkedRecord.GetColumnValue, false);
            }
            return address == "" || user.Name == "" ? address : user.Name + " <" + address + ">";
        }
    }
}
