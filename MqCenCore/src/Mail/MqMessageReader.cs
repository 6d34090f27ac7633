using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqPop
{
    /// <summary>
    /// Reads a mailbox over POP3 with Chilkat's MailMan: its server and login are the mail integration's
    /// (SSL on port 995).
    /// </summary>
    public class MqMessageReader
    {
        private static void Connect(Chilkat.MailMan mailman, MqMailIntegration integration)
        {
            mailman.MailHost = integration.Hostname;
            mailman.MailPort = integration.Port;
            mailman.PopSsl = integration.Port == 995;
            mailman.PopUsername = integration.Mailbox;
            mailman.PopPassword = integration.Password;
        }

        /// <summary>
        /// The number of mails in the mailbox, -1 when it can't be read.
        /// </summary>
        public int GetTotalMessagesInMailbox(Chilkat.MailMan mailman, MqMailIntegration integration)
        {
            Connect(mailman, integration);
            int count = mailman.GetMailboxCount();
            if (count < 0)
            {
                MqEventLog.LogError("Could not read the POP3 mailbox " + integration.Mailbox + " on " + integration.Hostname + ": " + mailman.LastErrorText);
            }
            return count;
        }

        /// <summary>
        /// The UIDLs of the mails not yet marked as processed, at most the integration's bundle size.
        /// </summary>
        public List<string> GetMessages(Chilkat.MailMan mailman, MqMailIntegration integration, VNProject project, MqCensusSessionCore session)
        {
            Connect(mailman, integration);
            Chilkat.StringArray uidls = mailman.GetUidls();
            if (uidls == null)
            {
                MqEventLog.LogError("Could not list the POP3 mailbox " + integration.Mailbox + " on " + integration.Hostname + ": " + mailman.LastErrorText);
                return new List<string>();
            }
            HashSet<string> processed = new HashSet<string>(project.DataStore(CyneZo.VNDataStore.DataStoreType.Records).ExecuteQuery(
                "SELECT [tUID] FROM [" + MqMailIntegration.TBL_MAIL_INTEGRATION_EMAILS + "] WHERE [nIntegrationID] = @p0 AND [bProcessed] = 1", integration.ID)
                .Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => MqCenUtils.IfNull(r[0])));
            int bundle = integration.IntegrationParameters?.BundleSize ?? new MailIntegrationParameters().BundleSize;
            return Enumerable.Range(0, uidls.Count).Select(uidls.GetString).Where(u => !processed.Contains(u)).Take(bundle).ToList();
        }
    }
}
