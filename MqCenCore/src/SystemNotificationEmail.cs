using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A mail about the installation to its own mailbox, the setting CompanyEmailFromAddr (sender and
    /// recipient): queued in the users project's tblMailQueue, which the mail service sends.
    /// </summary>
    public class SystemNotificationEmail
    {
        private readonly MqCensusSessionCore _session;

        public SystemNotificationEmail(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Queues the mail; false, with the reason logged, when there is no mailbox to send it to or the
        /// queue can't be written.
        /// </summary>
        public bool Send(string subject, string body, bool htmlBody)
        {
            string address = _session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CompanyEmailFromAddr);
            VNProject users = _session.Projects.GetUsersProject();
            if (address == "" || users == null)
            {
                MqEventLog.LogWarning("The notice \"" + subject + "\" is not mailed: the setting CompanyEmailFromAddr names no mailbox, or there is no users project.");
                return false;
            }
            try
            {
                users.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblMailQueue] ([nID], [tFrom], [tRecipients], [tSubject], [mBodyText], [bHTMLBody]) " +
                    "SELECT ISNULL(MAX([nID]), 0) + 1, @p0, @p0, @p1, @p2, @p3 FROM [tblMailQueue]", -1, address, subject, body, htmlBody ? 1 : 0);
                MqEventLog.LogInformation("Queued the notice \"" + subject + "\" to " + address);
                return true;
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
