using System;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Upkeep of the users' values that follow from time passing.
    /// </summary>
    public class UserMaintenance
    {
        /// <summary>
        /// Days after his last logon that a user has not been seen recently.
        /// </summary>
        public const int NOT_SEEN_RECENTLY_DAYS = 30;

        private readonly MqCensusSessionCore _session;

        public UserMaintenance(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Marks the users whose last logon is more than NOT_SEEN_RECENTLY_DAYS ago as not seen
        /// recently (NeedsAttention_NotSeenRecently Yes), and clears the mark of those who logged on
        /// since.
        /// </summary>
        public void SetNotSeenRecently()
        {
            VNProject users = _session.Projects.GetUsersProject();
            VNDataStore ds = users.DataStore(VNDataStore.DataStoreType.Records);
            string select = "SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(users.MainDataTable) + " WHERE [" + UserAccount.DtsFields.LastLogonTime.Name + "] ";
            string mark = "[" + UserAccount.DtsFields.NeedsAttention_NotSeenRecently.Name + "]";
            DateTime since = DateTime.Now.AddDays(-NOT_SEEN_RECENTLY_DAYS);
            int[] notSeen = ds.Execute_GetIDs(select + "< @p0 AND (" + mark + " IS NULL OR " + mark + " <> @p1)", since, (int)YesNo.Values.Yes);
            int[] seenAgain = ds.Execute_GetIDs(select + ">= @p0 AND " + mark + " = @p1", since, (int)YesNo.Values.Yes);
            FieldValueCollection values = users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.NeedsAttention_NotSeenRecently, (int)YesNo.Values.Yes, "No logon for " + NOT_SEEN_RECENTLY_DAYS + " days");
            users.Records.Update(notSeen, values);
            values.Add(UserAccount.DtsFields.NeedsAttention_NotSeenRecently, (int)YesNo.Values.No, "Logged on again");
            users.Records.Update(seenAgain, values);
            MqEventLog.LogInformation("Users not seen recently: " + notSeen.Length + " marked, " + seenAgain.Length + " seen again.");
        }
    }
}
