using System.Linq;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A user account to be made or updated by an import: its values (AdditionalData) and the keys
    /// the importers look accounts up by.
    /// </summary>
    public class UserAccountBase
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string UserName { get; set; } = "";
        public string ExternalID { get; set; } = "";
        public string ExternalID_Excel { get; set; } = "";
        public string ExternalID_PowerSchool { get; set; } = "";
        public string ExternalID_OneRoster { get; set; } = "";
        public int LocationID { get; set; }
        public int OrganizationID { get; set; }
        public int Authentication { get; set; }
        public string[] Groups { get; set; } = new string[0];

        /// <summary>
        /// The values of the users project's fields to save.
        /// </summary>
        public FieldValueCollection AdditionalData { get; set; } = new FieldValueCollection(null);

        /// <summary>
        /// The e-mail addresses: Email and the values of the e-mail fields.
        /// </summary>
        public string[] Emails()
        {
            return new[] { Email }.Concat(new[] { UserAccount.DtsFields.Email_1, UserAccount.DtsFields.Email_2, UserAccount.DtsFields.Email_3, UserAccount.DtsFields.Email_4,
                UserAccount.DtsFields.Email_5 }.Select(f => AdditionalData.GetValueS(f))).Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().ToArray();
        }
    }

    /// <summary>
    /// Makes and updates the accounts of the users project.
    /// </summary>
    public class AccountManager
    {
        private readonly MqCensusSessionCore _session;

        public AccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Makes the account with the user's values; what AdditionalData doesn't give is taken from
        /// the user's properties (name, e-mail, user name, external IDs, organization, location,
        /// authentication), and the user's groups are added to those of AdditionalData. Null, with
        /// the reason in results, when it could not be made.
        /// </summary>
        public UserAccount CreateUser(UserAccountBase user, out UpdatableDtsRecord.UpdateResults results)
        {
            results = new UpdatableDtsRecord.UpdateResults();
            VNProject project = _session.Projects.GetUsersProject();
            FieldValueCollection values = new FieldValueCollection(project);
            values.Add(user.AdditionalData);
            string fullName = !string.IsNullOrWhiteSpace(user.Name) ? user.Name : (user.FirstName + " " + user.LastName).Trim();
            if (fullName == "")
            {
                fullName = (values.GetValueS(UserAccount.DtsFields.First_Name) + " " + values.GetValueS(UserAccount.DtsFields.Last_Name)).Trim();
            }
            AddIfMissing(values, UserAccount.DtsFields.Full_Name, fullName);
            AddIfMissing(values, UserAccount.DtsFields.Email_1, user.Email);
            AddIfMissing(values, UserAccount.DtsFields.UserName, user.UserName);
            AddIfMissing(values, UserAccount.DtsFields.ExternalID, user.ExternalID);
            AddIfMissing(values, UserAccount.DtsFields.ExternalID_Excel, user.ExternalID_Excel);
            AddIfMissing(values, UserAccount.DtsFields.ExternalID_PowerSchool, user.ExternalID_PowerSchool);
            AddIfMissing(values, UserAccount.DtsFields.ExternalID_OneRoster, user.ExternalID_OneRoster);
            AddIfMissing(values, UserAccount.DtsFields.Organization, user.OrganizationID > 0 ? user.OrganizationID.ToString() : "");
            AddIfMissing(values, UserAccount.DtsFields.Location, user.LocationID > 0 ? user.LocationID.ToString() : "");
            AddIfMissing(values, UserAccount.DtsFields.Authentication, user.Authentication > 0 ? user.Authentication.ToString() : "");
            MultiChoiceValues groups = new MultiChoiceValues(values.GetValueS(UserAccount.DtsFields.Groups));
            foreach (string group in (user.Groups ?? new string[0]).Where(g => !string.IsNullOrWhiteSpace(g)))
            {
                groups.Add(group.Trim());
            }
            if (groups.Values.Count > 0)
            {
                values.Add(UserAccount.DtsFields.Groups, groups.GetValue());
            }
            int id = project.Records.Create(UpdatableDtsRecord.PrepareValues(project, values));
            if (id <= 0)
            {
                results.Message = "The account of " + fullName + " could not be saved.";
                return null;
            }
            results.Message = "Account " + id + " made for " + fullName + ".";
            MqEventLog.LogInformation(results.Message);
            return new UserAccount(_session, id);
        }

        private static void AddIfMissing(FieldValueCollection values, CyneZo.DeclaredDtsField field, string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && values.GetValueS(field) == "")
            {
                values.Add(field, value);
            }
        }

        /// <summary>
        /// Saves the values into the account, with the full name of its names when they give one of
        /// them and no full name; false, with the reason in results, when that failed.
        /// </summary>
        public bool UpdateUser(UserAccount user, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults results)
        {
            string first = values.GetValueS(UserAccount.DtsFields.First_Name), last = values.GetValueS(UserAccount.DtsFields.Last_Name);
            if (first + last != "")
            {
                AddIfMissing(values, UserAccount.DtsFields.Full_Name, ((first != "" ? first : user.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.First_Name)) + " " +
                    (last != "" ? last : user.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Last_Name))).Trim());
            }
            return user.DtsRecUser.Update(values, new UpdatableDtsRecord.UpdateParams(), out results);
        }
    }
}
