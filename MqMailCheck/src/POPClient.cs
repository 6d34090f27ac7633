using Chilkat;
using MqCenCore;
using MqCenCore.VIZORServices;
using MqPop;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;

namespace MqMailCheck
{
    /// <summary>
    /// Reads one mail integration's POP mailbox and hands newly found messages to a
    /// MailboxProcessor.
    /// </summary>
    internal class POPClient
    {
        private MailIntegrationParameters _integrParams;
        private MqMailIntegration _integration;
        private MqCensusSessionCore _session;

        public POPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
            _session = _integration.Project.Session;
        }

        /// <summary>
        /// Standard POP3 ports: 110 plain, 995 over TLS.
        /// </summary>
        public const int POPPORT = 110;
        public const int POPSECUREPORT = 995;

        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                //First step:Get a list of all messages in inbox and filter out mails that match rule based on sender!
                MqMessageReader reader = new MqMessageReader();

                ChilkatHelper helper = new ChilkatHelper(_integration);

                // initialize POP
                Chilkat.MailMan chilkatManager = helper.InitializeChilkatManager();

                //connect to POP server successful get list of messages
                int totalMessages = reader.GetTotalMessagesInMailbox(chilkatManager, _integration);

                //If this mail integration is the service account then it only counts the messages and does not process them
                if (ShouldProcess(_integration))
                {
                    MqEventLog.LogInformationDebug($"found {totalMessages} in {_integration.Name}");
                    // 1 Get the UIDs of the messages to process
                    List<string> uIDList = reader.GetMessages(chilkatManager, _integration, _integration.Project, _integration.Project.Session);

                    MqEventLog.LogInformationDebug($"UIDList {uIDList.Count}");
                    //2 Download messages
                    if (uIDList.Count > 0)
                    {
                        //load Chilkat email objects
                        // adding the bool to whether or not the email should be deleted or not
                        List<MqEMail> mailList = helper.GetEmailsFromUIDs(uIDList, false, true, _integrParams, chilkatManager);

                        if (mailList != null && mailList.Count > 0)
                        {
                            // Only a non-empty list reaches the processor. Null or empty is
                            // treated as an empty mailbox or a failed retrieval.
                            mailboxProcessor.ProcessEmails(mailList, true, true);
                        }
                        else
                        {
                            MqEventLog.LogInformation("No emails found to process for the current POP3 session. Mailbox is empty or retrieval failed.");
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug("There is no message to process");
                        // Logs the Chilkat error text to show why no UIDs came back.
                        MqEventLog.LogInformationDebug(chilkatManager.LastErrorText);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Only the integration with this exact address (case-insensitive) is skipped. A null
        /// address throws, is logged, and the integration is still processed.
        /// </summary>
        private bool ShouldProcess(MqMailIntegration integration)
        {
            bool ret = true;
            try
            {
                if (integration.EMailAddress.ToLower() == "service@mailhost.example")
                {
                    ret = false;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }
    }
}
