// A plain stand-in: MAPI reads a mailbox through Outlook, which only a Windows host with Outlook has.
// Here it reads nothing and says so in the log.
using System.Collections.Generic;
using MqRulesNET;
using MqUtilsNET;

namespace VNMSOffice
{
    /// <summary>
    /// Reads a mailbox through MAPI (Outlook), for the mail integrations on port 7830.
    /// </summary>
    public class MAPIClient
    {
        private readonly MqMailIntegration _integration;

        public MAPIClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
        }

        /// <summary>
        /// The mails read: none, since MAPI needs Outlook on Windows.
        /// </summary>
        public List<MqEMail> ProcessIncomingEmails()
        {
            MqEventLog.LogWarning("The mailbox " + _integration.EMailAddress + " is read through MAPI, which needs Outlook on Windows; it is not read on this host.");
            return new List<MqEMail>();
        }
    }
}
