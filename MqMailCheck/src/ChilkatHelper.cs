/*
 * Turns message UIDs into MqEMail objects by fetching each message through Chilkat, either from an
 * IMAP session or from a MailMan, and loading it with the integration's project. Both list methods
 * walk the UID list, fetch each message, and drop any that fail to fetch or load, logging instead
 * of throwing. A message that fetches but fails to load is reported back to the integration as
 * failed unless the run is in debug mode. Each list call first replaces the shared MailMan field,
 * which the IMAP fetch falls back to when no IMAP session is given.
 */
using System;
using System.Collections.Generic;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    class ChilkatHelper
    {
        /// <summary>
        /// Recreated by InitializeChilkatManager on every list call; FetchAEmail reads it only when
        /// the IMAP argument is null.
        /// </summary>
        Chilkat.MailMan _chilkatMailManager = null;
        /// <summary>
        /// Supplies the project for loading, the mailbox name for error logs, and the failed-UID
        /// callback.
        /// </summary>
        MqMailIntegration _mailIntegration;

        /// <summary> constructor </summary>
        public ChilkatHelper(MqMailIntegration mailIntegration)
        {
            _mailIntegration = mailIntegration;
        }

        /// <summary> Receives a list of email uids and corresponding references to the message object in chilkat and converts these into MqEmail objects. </summary>
        public List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, Chilkat.Imap imap, MailIntegrationParameters integrParams)
        {
            // Returns an empty list, never null, when the input is null or an exception escapes;
            // an exception mid-loop keeps the messages already added.
            List<MqEMail> emailsFromUids = new List<MqEMail>();
            try
            {
                if (messageUIDList != null)
                {
                    // Must run before the loop: with a null imap, FetchAEmail fetches through the
                    // MailMan field created here.
                    InitializeChilkatManager();
                    int counter = 1;
                    foreach (string messageUID in messageUIDList)
                    {
                        MqEventLog.LogInformation("Processing message " + counter + " of " + messageUIDList.Count + " with UID: " + messageUID);
                        MqEMail emailMessage = GetEmail(messageUID, imap, integrParams);
                        // UIDs that fail to fetch or load are dropped here, so the result can be shorter
                        // than the input and no longer lines up with it by index.
                        if (emailMessage != null)
                        {
                            emailsFromUids.Add(emailMessage);
                        }
                        counter++;
                    }
                }
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
            return emailsFromUids;
        }

        /// <summary>
        /// Same walk as the IMAP overload, but every UID is fetched through the MailMan passed in;
        /// the MailMan field is still recreated, though this path does not read it.
        /// </summary>
        internal List<MqEMail> GetEmailsFromUIDs(List<string> messageUIDList, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed, MailIntegrationParameters integrParams, Chilkat.MailMan chilkatMailManager)
        {
            List<MqEMail> emailsFromUids = new List<MqEMail>();
            try
            {
                if (messageUIDList != null)
                {
                    InitializeChilkatManager();
                    int counter = 1;
                    foreach (string messageUID in messageUIDList)
                    {
                        MqEventLog.LogInformation("Processing message " + counter + " of " + messageUIDList.Count + " with UID: " + messageUID);
                        MqEMail emailMessage = GetEmail(messageUID, chilkatMailManager, integrParams);
                        if (emailMessage != null)
                        {
                            emailsFromUids.Add(emailMessage);
                        }
                        counter++;
                    }
                }
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
            return emailsFromUids;
        }

        /// <summary> this function will receive the message UID and using the mailbox object, download the email and returns a representation of it as MqEmail. </summary>
        private MqEMail GetEmail(string messageUID, Chilkat.MailMan chilkatMailManager, MailIntegrationParameters integrParams)
        {
            MqEMail mqEmailMessage = null;
            try
            {                
                Chilkat.Email messageChilkatEmail = null;
                // The UID string goes to the MailMan as is, with no numeric parsing, unlike the
                // IMAP path.
                messageChilkatEmail = chilkatMailManager.FetchEmail(messageUID);
                if (messageChilkatEmail != null)
                {                    
                    mqEmailMessage = new MqEMail();
                    // Logging is off on this path; the IMAP path turns it on whenever a session is
                    // supplied.
                    bool emailLoaded = mqEmailMessage.Load(messageChilkatEmail, _mailIntegration.Project, blnLog: false, useTidyDLL: integrParams.UseTidyDLL);
                    if (!emailLoaded)
                    {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.");
                        mqEmailMessage = null;
                        //Set Processed to null so it is included next round
                        if (_mailIntegration != null && !integrParams.Debug)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }                                     
                }
                else
                {
                    MqEventLog.LogInformationDebug("Chilkat mail is empty");
                }
            }
            catch (Exception exc)
            {
                // Failures are logged as critical and yield null, so the caller simply skips this
                // UID.
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + exc.Message, MqEventLog.EventLogLevel.Critical);
            }
            return mqEmailMessage;
        }

        /// <summary> this function will receive the message UID and using the mailbox object, download the email and returns a representation of it as MqEmail. </summary>
        private MqEMail GetEmail(string messageUID, Chilkat.Imap imap, MailIntegrationParameters integrParams)
        {
            MqEMail mqEmailMessage = null;
            try
            {
                Chilkat.Email messageChilkatEmail = null;
                // FetchAEmail returns null for a non-numeric UID or when no message came back;
                // both end here with a null result and no further log in this method.
                messageChilkatEmail = FetchAEmail(imap, messageUID);
                if (messageChilkatEmail != null)
                {
                    mqEmailMessage = new MqEMail();
                    bool emailLoaded = mqEmailMessage.Load(messageChilkatEmail, _mailIntegration.Project, blnLog: imap != null, useTidyDLL: integrParams.UseTidyDLL);
                    if (!emailLoaded)
                    {
                        MqEventLog.LogWarning("The MqEmail representation of the message was null.");
                        mqEmailMessage = null;
                        //Set Processed to null so it is included next round
                        if (_mailIntegration != null && !integrParams.Debug)
                        {
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(messageUID);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError("MailboxProcessor.PrepareEmailAndProcess, Failed to process message with UID " + messageUID + " in mailbox " + _mailIntegration.Mailbox + ". Error: " + exc.Message, MqEventLog.EventLogLevel.Critical);
            }
            return mqEmailMessage;
        }

        private Chilkat.Email FetchAEmail(Chilkat.Imap imap, string messageUID)
        {
            Chilkat.Email email = null;
            if (imap != null)
            {
                uint uid;
                // A UID that is not a valid unsigned integer, such as an empty string or a
                // negative number, yields null without a log entry.
                if (uint.TryParse(messageUID, out uid))
                {
                    // The true argument makes Chilkat treat the number as a UID, not a sequence
                    // number.
                    email = imap.FetchSingle(uid, true);
                    if (!imap.LastMethodSuccess)
                    {
                        MqEventLog.LogError(imap.LastErrorText);
                    }
                }
            }
            else
            {
                // Relies on InitializeChilkatManager having run first; GetEmailsFromUIDs does that
                // before its loop.
                email = _chilkatMailManager.FetchEmail(messageUID);
            }

            return email;
        }

        /// <summary>
        /// Replaces the shared MailMan with a new unlocked instance and returns it; if the
        /// constructor throws, the field keeps its previous value and that is returned.
        /// </summary>
        internal Chilkat.MailMan InitializeChilkatManager()
        {
            try
            {
                _chilkatMailManager = new Chilkat.MailMan();
                _chilkatMailManager.UnlockComponent(MqChilkat.UNLOCK_CODE);
            }
            catch (Exception exc)
            {                
                MqEventLog.LogError("Problem creating & unlocking Chilkat Mailmanager component." + Environment.NewLine + "Additional Info: " + exc.Message);
            }
            return _chilkatMailManager;
        }
    }
}
