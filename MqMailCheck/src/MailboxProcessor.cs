/*
 * Reads one project mailbox and turns its messages into records through the mail integration, and
 * can send a test outgoing message. ProcessIncoming picks POP, IMAP or MAPI from the integration's
 * port and hands control to the matching client. The POP and IMAP clients receive this processor;
 * the MAPI branch feeds the list it gets back into ProcessEmails. ProcessEmail runs
 * ShouldProcessEmail's duplicate, timestamp and address checks, calls the integration's
 * ProcessMail, and, outside debug runs, records the outcome on the integration. TestOutgoing
 * chooses between two SMTP senders from a session setting, and both take their server details from
 * SMTPSettings.
 */
using System;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using MqUtilsNET.VNMail;

namespace MqMailCheck
{
    public class MailboxProcessor
    {
        public enum EmailProtocol
        {
            POP = 1,
            IMAP = 2,
            MAPI = 3
        }

        #region Fields

        MqMailIntegration _mailIntegration;
        VNProject _project;
        MailIntegrationParameters _integrParams;

        public const int CONNECTION_TIMEOUT_DEFAULT = 15;
        public const int READ_TIMEOUT_DEFAULT = 15;

        /// <summary>
        /// Recipient that TestOutgoing uses when the caller passes a null or empty address.
        /// </summary>
        public const string TEST_EMAIL_ADDRESS = "support@helpdesk.example";


        #endregion

        #region Constructors

        /// <summary>
        /// The parameters are also assigned to the integration itself, so the integration and this
        /// processor work from the same object.
        /// </summary>
        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _mailIntegration = integration;
            _mailIntegration.IntegrationParameters = integrParams;
            _project = project;
            _integrParams = integrParams;
        }

        #endregion

        #region Public Entries

       /// <summary>
        /// Per project, per mailbox
        /// </summary>
        public void ProcessIncoming()
        {
            try
            {
                // IMAP is the fallback for any port not matched below. The MAPI check runs after
                // the POP check, so port 7830 always selects MAPI.
                EmailProtocol emailProtocol = EmailProtocol.IMAP;

                // POP3 or IMAP?
                //
                // Port 110, 995 is POP3.  IMAP is 143 and 993.
                // Note, in the DB, the port property is an int.

                if (_mailIntegration.Port == POPClient.POPPORT || _mailIntegration.Port == POPClient.POPSECUREPORT)
                {
                    emailProtocol = EmailProtocol.POP;
                }

                // MAPI integration support from 2.5.3
                if (_mailIntegration.Port == 7830)
                {
                    emailProtocol = EmailProtocol.MAPI;
                }

                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + _mailIntegration.EMailAddress + "], project [" + _project.Name + "]. Using:"+emailProtocol + " ,port:"+_mailIntegration.Port
                    , EventLogLevel.Info);

                // Go to the e-mail server and pull new emails after the Timestamp
                ProcessIncoming(emailProtocol);

                // Report any emails that the Integrity service's mail checker flagged as unprocessed.
                ArrayList imapUIDs = _mailIntegration.GetUnprocessedEmails();

                // The loop below only logs each UID it is given, numbered from 1 up to the count.
                int iCounter = 1;
                if (imapUIDs.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + imapUIDs.Count.ToString() + "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.", EventLogLevel.Info);
                    foreach (string sUid in imapUIDs)
                    {
                        MqEventLog.LogInformation("Processing message " + iCounter.ToString() + " of " + imapUIDs.Count.ToString() + " with UID '" + sUid + "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)", EventLogLevel.Info);

                        iCounter++;
                    }
                }
                else MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.", EventLogLevel.Debug);
            }
            catch (MqException mqEx)
            {
                MqEventLog.LogError(mqEx);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


      
        /// <summary>
        /// ProcessEmail catches its own exceptions, so one bad message does not stop the rest of
        /// the list; the outer try covers only the loop itself.
        /// </summary>
        internal void ProcessEmails(List<MqEMail> mqEmails, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
           
            try
            {
                MqEventLog.LogInformationDebug($"Going to process:{mqEmails.Count}");
                foreach (MqEMail mqEmail in mqEmails)
                {
                    ProcessEmail(mqEmail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
         }


        /// <summary>
        /// Here we process the actual email and mark it on the integration as either
        /// processed or failed.
        /// 
        /// The Timestamp is never supposed to move backwards only forwards, so older
        /// emails are actively not processed.
        /// </summary>
        /// <param name="mqEmail"></param>
        /// <param name="blnEnableTimestampLogic"></param>
        /// <param name="keepHistoryOfEachEmailProcessed"></param>
        /// <returns></returns>
        bool  ProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            // The result starts as success. A null email returns true at once, and an exception
            // thrown after this point returns whatever value had been reached.
            bool blnEmailFailed = false;
            string sEmailUID = "--";
            try
            {
                if (mqEmail == null) return true;

                sEmailUID = mqEmail.UID;

                // A message rejected by ShouldProcessEmail is counted as failed, just like one
                // that ProcessMail could not handle.
                if (this.ShouldProcessEmail(mqEmail, blnEnableTimestampLogic))
                {
                    bool blnProcessedMail = _mailIntegration.ProcessMail(mqEmail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed);
                    if (blnProcessedMail)
                    {
                        // If we get here the email was processed and not flagged - process succeeded.
                        blnEmailFailed = false;
                    }
                    else
                    {
                        blnEmailFailed = true;
                        MqEventLog.LogInformation("Failed message with UID " + sEmailUID + " in mailbox " + _mailIntegration.Mailbox + "\nMail:\n" + mqEmail.ToString(), EventLogLevel.Info);
                    }
                }
                else
                {
                    blnEmailFailed = true;
                }

                // Debug runs skip both marks, so reprocessing or querying a mailbox does not
                // change which UIDs are stored as processed or failed.
                if (this._mailIntegration != null && !this._integrParams.Debug)
                {
                    if (!blnEmailFailed)
                    {
                        // If we get here the email was processed and not flagged - process succeeded.
                        _mailIntegration.MarkRecentlySeenEmailAsProcessed(sEmailUID, mqEmail.MessageDate, mqEmail.EmailUTCDate);

                    }
                    else
                    {
                        _mailIntegration.MarkRecentlySeenEmailAsFailed(sEmailUID, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Failed to process email with UID: " + sEmailUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + ex.Message, EventLogLevel.Info);
            }

            return !blnEmailFailed;
        }

        /// <summary>
        /// Returns whether the server accepted the test message, with a readable outcome in msg. If
        /// anything throws, the error is logged, the result stays false, and msg stays empty unless
        /// it was already set.
        /// </summary>
        public bool TestOutgoing(string sendToEmail, SMTPSettings settings, out string msg)
        {
            bool result = false;
            msg = "";
            try
            {
                // A missing recipient falls back to TEST_EMAIL_ADDRESS, so a test can run without
                // one.
                if (string.IsNullOrEmpty(sendToEmail)) sendToEmail = TEST_EMAIL_ADDRESS;

                // A UseDotNetSmtpMailSender value of 1 selects VNSmtpSender; any other value
                // selects the SendMail path. Both paths reload the settings from the database,
                // this one inside InitializeSMTPSender.
                if (_project.Session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.UseDotNetSmtpMailSender) == 1)
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP .Net ", EventLogLevel.Info);

                    MqEventLog.LogInformation("before entering the initialize():");
                    VNSmtpSender vnSMTPSender = InitializeSMTPSender(settings, _project.Session);

                    VNEmail mm = new VNEmail();
                    mm.AddTo("", sendToEmail);
                    mm.Subject = "Test Email via SMTP";
                    mm.Body = "Test Email via SMTP";
                    // The sender address is the company From address. When that setting is blank
                    // or whitespace, the SMTP username is used instead.
                    string smtpSender = _project.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CompanyEmailFromAddr);
                    if (string.IsNullOrWhiteSpace(smtpSender))
                    {
                        smtpSender = settings.Username;
                    }

                    mm.SetFrom("",smtpSender);

                    MqEventLog.LogInformation("before entering the send():");
                    result = vnSMTPSender.Send(mm);

                    if (result)
                        msg = "The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + vnSMTPSender.Host + ". Using .Net Sender";
                    else
                        msg = "The email to " + sendToEmail + " was NOT SENT successful. Used email server " + vnSMTPSender.Host + ". Using .Net Sender";


                }
                else
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP Chilkat ", EventLogLevel.Info);

                    // Passing true makes the caller's settings object hold the stored values after
                    // this call, and SendMail then reads its host from its own Settings.
                    settings.LoadFromDB(_project.Session, true);

                    SendMail sendMail = new SendMail(_project.Session);
                    MqBaseMail mm = new MqBaseMail();
                    mm.AddTo("", sendToEmail);
                    mm.Subject = "Test Email via SMTP";
                    mm.Body = "Test Email via SMTP";
                    string smtpSender = _project.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.CompanyEmailFromAddr);
                    if (string.IsNullOrWhiteSpace(smtpSender))
                    {
                        smtpSender = settings.Username;
                    }
                    mm.From = smtpSender;

                    result = sendMail.SendOneMail(mm);

                    if (result)
                        msg = "The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + sendMail.Settings.Host + ". Using Chilkat Sender";
                    else
                        msg = "The email to " + sendToEmail + " was NOT SENT successful. Used email server " + sendMail.Settings.Host + ". Using Chilkat Sender,Check the log";
                }

                MqEventLog.LogInformation(msg, EventLogLevel.Detailed);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Sets up the VNSmtpSender
        /// </summary>
        /// <param name="settings">Pass a nonempty SMTPSettings object instance</param>
        /// <param name="session">Pass the census session object instance</param>
        /// <returns></returns>
        private VNSmtpSender InitializeSMTPSender(SMTPSettings settings,MqCensusSessionCore session)
        {
            // The sender is created before the try, so a failing LoadFromDB still returns an
            // object, which may lack host or credentials.
            VNSmtpSender vnSender = new VNSmtpSender();
            try
            {
                settings.LoadFromDB(session, true);

                vnSender.Host = settings.Host;
                vnSender.Port = settings.Port;
                vnSender.Username = settings.Username;
                vnSender.Password = settings.Password;
                vnSender.LoginDomain = settings.LoginDomain;
                vnSender.EnableSsl = settings.EnableSSL;
                
                // The password is left out of this log entry, while host, port, username, SSL and
                // domain are logged.
                MqEventLog.LogInformation("** SMTP CONFIG **" +
                       "\nHost: " + vnSender.Host +
                       ", \nPort: " + vnSender.Port +
                      ", \nUsername: " + vnSender.Username +
                      ", \nSSL: " + vnSender.EnableSsl.ToString() +
                      ", \nLogin Domain: " + vnSender.LoginDomain
                      , EventLogLevel.Detailed);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return vnSender;
        }
        #endregion

        #region Debug-only

        /// <summary>
        /// The IMAP client is built here no matter what the port is, so this query path assumes the
        /// mailbox speaks IMAP.
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            try
            {
                IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);

                // pass the UIDs here, then IMAPProcessEmail can decide what is the source and what is the target and use the other integration.
                imapClient.QueryEmails(fromUID, toUID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Checks run in order, and each runs only if the earlier ones passed: duplicate
        /// Message-ID, then the timestamp, then non-empty From and To. If a check throws, the error
        /// is logged and the value reached so far is returned.
        /// </summary>
        bool ShouldProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic)
        {
            bool blnShouldProcessEmail = true;

            try
            {
                // Acceptance criteria:
                // 1) Must be unique, regardless of time.
                // 2) Time must be later than the internal timestamp for the mailbox. 

                if (!string.IsNullOrEmpty(mqEmail.MessageIDHeader))
                {
                    CyneZo.SQLStatementBuilder sqlTicket = new CyneZo.SQLStatementBuilder();
                    // The LIKE pattern matches records whose CreatedFromExtEntity ends in ";;"
                    // followed by the Message-ID. A header "<m1@h>" matches a stored value
                    // "x;;<m1@h>", so a message that already created a record is skipped.
                    sqlTicket.AddLikeCondition(HDTicket.DtsFields.CreatedFromExtEntity, "%;;" + mqEmail.MessageIDHeader, false);
                    int hdId = _project.Records.GetID(sqlTicket);
                    // hdId  will be -5555, if there were no records found
                    if (hdId != CyneZo.ChoiceTable.ID_NotFound)
                    {
                        blnShouldProcessEmail = false;
                        MqEventLog.LogWarning(
                            "Email is unique but it is a duplicate on the email server of another email already processed, which created the record:" + hdId +
                            ". Will not process this email: " + mqEmail.ToString()
                            , EventLogLevel.Detailed);
                    }
                }

                // The comparison is inclusive, so a message dated exactly at the integration
                // timestamp still passes.
                if (blnShouldProcessEmail)
                {
                    // 
                    // Success!  Time reads later than the timestamp.
                    //
                    if (mqEmail.MessageDate >= _mailIntegration.TimeStamp)
                    {
                        MqEventLog.LogInformation("Message will be processed as expected. The message date UTC '" + mqEmail.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp UTC '" + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"), EventLogLevel.Debug == EventLogLevel.Debug ? EventLogLevel.Info : EventLogLevel.Info);
                    }
                    else
                    {
                        // There's a problem...
                        string sOlderThanTimestampMessage = "Message is earlier than the integration timestamp. If IMAP, this may indicate a problem or that you are testing with old emails.";
                        // Since we're not regurgitating the internationalized message back up the 
                        // calling stack, this will get logged but not shown to the user on the client.
                        sOlderThanTimestampMessage += "\nMessage Date: " + mqEmail.MessageDate.ToString() + "\nIntegration timestamp UTC '" + _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + mqEmail.ToString();

                        // An older message is rejected only when timestamp logic is on. Otherwise
                        // it is logged as a warning and still processed; the MAPI path passes
                        // false here.
                        if (blnEnableTimestampLogic)
                        {
                            blnShouldProcessEmail = false;
                            MqEventLog.LogWarning(sOlderThanTimestampMessage, EventLogLevel.Info);
                        }
                        else
                        {
                            MqEventLog.LogWarning(sOlderThanTimestampMessage);
                        }
                    }
                }

                if (blnShouldProcessEmail)
                {
                    // Both the sender and the recipient list must be non-empty; either one blank
                    // rejects the message.
                    if (string.IsNullOrEmpty(mqEmail.From) || string.IsNullOrEmpty(mqEmail.Recipients))
                    {
                        blnShouldProcessEmail = false;
                        MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" + System.Environment.NewLine +
                            "Message Date: " + mqEmail.MessageDate.ToString() + System.Environment.NewLine + mqEmail.ToString(), EventLogLevel.Info);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return blnShouldProcessEmail;
        }

        /// <summary>
        /// Each client is built from the same integration and parameters. POP and IMAP receive this
        /// processor, while MAPI returns its messages for ProcessEmails to handle here.
        /// </summary>
        public void ProcessIncoming(EmailProtocol protocol)
        {

            switch (protocol)
            {
                case EmailProtocol.POP:
                   POPClient popClient = new POPClient(_mailIntegration, _integrParams);

                   popClient.ProcessIncomingEmails(this);

                    break;

                case EmailProtocol.MAPI:

                   VNMSOffice.MAPIClient mapiClient = new VNMSOffice.MAPIClient(_mailIntegration,_integrParams);
                    List<MqEMail> inboxEmails = mapiClient.ProcessIncomingEmails();
                    // MAPI messages run with timestamp logic off and history keeping on. An empty
                    // list skips the call.
                    if (inboxEmails.Count > 0)
                            ProcessEmails(inboxEmails, false, true);

                    break;

                case EmailProtocol.IMAP:

                    IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);
                    
                    imapClient.ProcessIncomingEmails(this);

                    break;
            }
        }

        #endregion

     

    }
}
