/*
 * Organizations are records of the users project whose Security_Type is Organization, and
 * OrganizationAccount wraps one such record to read its name, external ID and country.
 * OrganizationCollection finds them by name, by either external ID, by numeric ID or through a
 * member's e-mail. It also creates new ones from a UserAccountBase and recounts each
 * organization's users and asset-usage assets. Text lookups share one case-insensitive query that
 * returns the lowest matching ID.
 */
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An organization: an account of the users project of the kind Organization, whose ID the
    /// Organization fields of users, assets and import rules hold.
    /// </summary>
    public class OrganizationAccount
    {
        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            // The record is bound to the ID as given. Get(int) checks the Security_Type before
            // building one, and First relies on its query for that.
            DtsRec = new DtsRecord(session, session.Projects.GetUsersProject(), id);
        }

        public int ID { get; }
        public DtsRecord DtsRec { get; }
        public string Name => DtsRec.GetFieldValueS(UserAccount.DtsFields.Full_Name);
        public string ExternalID => DtsRec.GetFieldValueS(UserAccount.DtsFields.ExternalID);

        /// <summary>
        /// The organization's country (its Country field).
        /// </summary>
        public string ResolveCountry()
        {
            return DtsRec.GetFieldValueS(UserAccount.DtsFields.Country);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The organizations of a session.
    /// </summary>
    public class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        private OrganizationAccount First(DeclaredDtsField field, string value)
        {
            // Blank or whitespace values return null without a query.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            VNProject users = _session.Projects.GetUsersProject();
            // The trimmed value is compared to the field with UPPER on both sides, among
            // organizations only. When several match, the lowest ID wins.
            int[] ids = users.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(users.MainDataTable) +
                " WHERE [" + UserAccount.DtsFields.Security_Type.Name + "] = @p0 AND UPPER(" + MqCenUtils.BracketString(field.Name) + ") = UPPER(@p1) ORDER BY [" + DtsRecordCollection.FLD_ID + "]",
                (int)UserAccount.SecurityType.Organization, value.Trim());
            return ids.Length > 0 ? new OrganizationAccount(_session, ids[0]) : null;
        }

        public bool Exists(string name)
        {
            return Get(name) != null;
        }

        public OrganizationAccount Get(string name)
        {
            return First(UserAccount.DtsFields.Full_Name, name);
        }

        public OrganizationAccount Get(int id)
        {
            DtsRecord record = _session.Projects.GetUsersProject().Records.GetRecord(id);
            // Returns null both when no record has that ID and when the record exists but is not
            // an organization.
            return record != null && record.GetFieldValueL(UserAccount.DtsFields.Security_Type) == (int)UserAccount.SecurityType.Organization ? new OrganizationAccount(_session, id) : null;
        }

        public OrganizationAccount FindWithExternalID(string externalID)
        {
            return First(UserAccount.DtsFields.ExternalID, externalID);
        }

        public OrganizationAccount FindWithExternalID_Powerschool(string externalID)
        {
            return First(UserAccount.DtsFields.ExternalID_PowerSchool, externalID);
        }

        /// <summary>
        /// The organization of the user with that e-mail address.
        /// </summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            UserAccount member = _session.UserAccounts.FirstWithEmail(email);
            // A missing member, or one with no Organization, yields 0 and so null. A nonzero ID
            // still goes through Get(int), so one that points to a non-organization record also
            // gives null.
            int id = member?.DtsRecUser.GetFieldValueL(UserAccount.DtsFields.Organization) ?? 0;
            return id > 0 ? Get(id) : null;
        }

        /// <summary>
        /// Makes an organization named as the account (with its other values), the notes in its
        /// comments; its new ID, 0 when it could not be made.
        /// </summary>
        public int Create(UserAccountBase organization, string notes)
        {
            VNProject users = _session.Projects.GetUsersProject();
            FieldValueCollection values = new FieldValueCollection(users);
            values.Add(organization.AdditionalData);
            values.Add(UserAccount.DtsFields.Full_Name, organization.Name);
            values.Add(UserAccount.DtsFields.Security_Type, (int)UserAccount.SecurityType.Organization);
            values.Add(UserAccount.DtsFields.Comments, notes ?? "");
            // Blank external IDs are left out, so those fields stay unset on the new record.
            if (!string.IsNullOrWhiteSpace(organization.ExternalID))
            {
                values.Add(UserAccount.DtsFields.ExternalID, organization.ExternalID);
            }
            if (!string.IsNullOrWhiteSpace(organization.ExternalID_PowerSchool))
            {
                values.Add(UserAccount.DtsFields.ExternalID_PowerSchool, organization.ExternalID_PowerSchool);
            }
            // Whatever Records.Create returns is logged and returned as is, 0 included.
            int id = users.Records.Create(values);
            MqEventLog.LogInformation("Made the organization " + organization.Name + " (" + id + "): " + notes);
            return id;
        }

        /// <summary>
        /// Gives each organization its KPIs: the number of its users (Number_Of_Users) and of its
        /// assets (Number_Of_Assets), those whose Organization it is.
        /// </summary>
        public void UpdateKPIs()
        {
            VNProject users = _session.Projects.GetUsersProject();
            VNProject assets = _session.Projects.GetResourcesProject();
            // Both counts take the organization's ID as @p0. Assets count only records whose
            // UsageType is Asset, passed as @p1.
            string countUsers = "SELECT COUNT(*) FROM " + MqCenUtils.BracketString(users.MainDataTable) + " WHERE [" + UserAccount.DtsFields.Organization.Name + "] = @p0";
            string countAssets = "SELECT COUNT(*) FROM " + MqCenUtils.BracketString(assets.MainDataTable) + " WHERE [" + Asset.DtsFields.Organization.Name + "] = @p0 AND [" +
                Asset.DtsFields.UsageType.Name + "] = @p1";
            int[] ids = users.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(users.MainDataTable) +
                " WHERE [" + UserAccount.DtsFields.Security_Type.Name + "] = @p0", (int)UserAccount.SecurityType.Organization);
            foreach (int id in ids)
            {
                // A fresh collection on each pass keeps one organization's KPIs from carrying over
                // to the next. Each organization costs two count queries and one update.
                FieldValueCollection kpis = users.FieldValuesToSave();
                kpis.Add(UserAccount.DtsFields.Number_Of_Users, MqCenUtils.IfNullL(users.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar(countUsers, id)));
                kpis.Add(UserAccount.DtsFields.Number_Of_Assets, MqCenUtils.IfNullL(assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar(countAssets, id, (int)Asset.UsageEnum.Asset)));
                users.Records.GetRecord(id, false).Update(kpis);
            }
            MqEventLog.LogInformation("Updated the KPIs of " + ids.Length + " organizations.");
        }
    }
}
