/*
 * Reads new mail from an IMAP server through Chilkat and hands it to a MailboxProcessor.
 * ProcessIncomingEmails drives one pass: GetMessagesUIDS connects through Initialize, logs in with
 * a stored OAuth2 token or the mailbox password, selects a mailbox and works out which UIDs are
 * new, then ChilkatHelper downloads them over the same session before the processor gets them.
 * Every Initialize call replaces the shared _imap field, and all later searches and fetches use
 * it, so Initialize must run first. QueryEmails is a separate path that lists UIDs in a given
 * range.
 */
using System;
using System.Collections.Generic;
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using CyneZo;
using static MqCenCore.ConfigurationItem;
using static MqCenCore.ConfigurationItemManager;
using static MqUtilsNET.MqEventLog;

namespace MqMailCheck
{
    class IMAPClient
    {
        #region Constants
        /// <summary>
        /// Opened when the InboundMailBoxFull setting is blank; QueryEmails always opens Inbox
        /// through its own literal.
        /// </summary>
        public readonly string MAILBOX = "Inbox";
        public const int DEFAULT_PORT = 993;
        public const int UNSECURE_PORT = 143;
        /// <summary>
        /// Set as the Chilkat AuthMethod before a token login, so the access token is sent as an
        /// XOAUTH2 credential and not as a password.
        /// </summary>
        public const string AUTH_METHOD = "XOAUTH2";
        #endregion

        #region Private members
        private readonly MailIntegrationParameters _integrParams;
        private readonly MqMailIntegration _integration;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Null until Initialize runs; each Initialize call creates a new session and replaces this
        /// one.
        /// </summary>
        private Chilkat.Imap _imap;
        #endregion

        /// <summary>
        /// The constructor for the IMAPClient class. 
        /// </summary>
        /// <param name="integration">System setting on the file or DB for the email the user wants to use.</param>
        /// <param name="integrParams">Any settings applicable to emails to be used throughout the code.</param>
        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
            // The integration and its Project must be non-null here, or construction throws.
            _session = _integration.Project.Session;
        }

        /// <summary>
        /// Read emails via the IMAP email protocol using the Chilkat email component and pass them on to the MailboxProcessor.
        /// </summary>
        /// <param name="mailboxProcessor">An object to enable us to work with the email box.</param>
        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            // Any exception ends the pass after logging; steps after the throw, such as processing
            // and Disconnect, are skipped.
            try
            {
		     	// Get the UIDs of the email messages.
                List<string> messageUIDList = GetMessagesUIDS();

                // The ChilkatHelper is a proxy class which makes it easier to work with Chilkat, especially in relation to converting data from Chilkat to our own format.
                ChilkatHelper chilkatHelper = new ChilkatHelper(_integration);

                // If we are using IMAP, then we will only have the UIDs at this stage. Using the UIDs, we need to download the emails using Chilkat again.
                if (_imap != null) {
                    // Reached only when Initialize created a session; if _imap stayed null, for
                    // example with a null project, the helper below falls back to its own MailMan
                    // for each UID.
                    var mailBox = _session.Settings.GetSettingValue(Setting.InboundMailBoxFull);
                    if (!string.IsNullOrWhiteSpace(mailBox))
                    {
                        MqEventLog.LogInformationDebug($"Found a mailbox to use {mailBox}");
                        // GetMessagesUIDS has already selected and searched this same configured
                        // mailbox, so this selects it again.
                        _imap.SelectMailbox(mailBox);
                    }
                }
                MqEventLog.LogInformationDebug("Going to start working on the Mail. from the mailbox");

                // Fetches each UID over the session selected above; the result keeps
                // messageUIDList order minus any message that failed to fetch or load.
                List<MqEMail> emailsFromUids = chilkatHelper.GetEmailsFromUIDs(messageUIDList, blnEnableTimestampLogic: false, keepHistoryOfEachEmailProcessed: true, _imap, _integrParams);

                // Assuming at this stage we have a list of emails from UIDs, let the email processor decide whether to enter them into the Persons or add project tasks.
                if (emailsFromUids != null)
                {
                    // The helper returns an empty list and never null, so an empty pass still
                    // reaches the processor.
                    mailboxProcessor.ProcessEmails(emailsFromUids, blnEnableTimestampLogic: true, keepHistoryOfEachEmailProcessed: true);
                }

                if (_imap != null) {
                    // Closes the session opened in GetMessagesUIDS; the next pass creates a new
                    // one through Initialize.
                    _imap.Disconnect();
                }
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
        }

        /// <summary>
        /// This is the MAIN function for retrieving the UIDs of the messages that we need to process. At this stage we have not downloaded the messages yet, just the UIDs.
        /// </summary>
        /// <returns>A list of strings with the UIDs.</returns>
        private List<string> GetMessagesUIDS()
        {
            // Returns an empty list, never null, when initialization, login, selection or search
            // fails, or when nothing new is found.
            List<string> messageUIDList = new List<string>();
            // The integration's own configuration item is used for the token lookup, not the
            // provider item Initialize may switch to for Microsoft or Google hosts.
            int oauth2CIID = _integration.ConfigurationItemID;
            try
            {
                //step 1 - initialize            
                bool operationSucceeded = Initialize(_integration, _integration.Project);
                // A failed Initialize skips login and search entirely, leaving the list empty.
                if (!operationSucceeded)
                {
                    MqEventLog.LogError("Error on Initialize:" + _imap.LastErrorText, MqEventLog.EventLogLevel.Critical);                                  
                }
                else
                {                    
                    // A token record for this configuration item decides the login method: none
                    // means password login, one means XOAUTH2 with its access token.
                    DtsRecord tokenRecord = _session.Projects.Get(VNProject.ProjTemplate.Oauth2Token).Records.GetRecord(oauth2CIID, true);
                    if (tokenRecord == null)
                    {
                        MqEventLog.LogInformation($"NO OAUTH For this Account:{_integration.Name}");
                        // The mailbox name is passed as the login user name here.
                        operationSucceeded = _imap.Login(_integration.Mailbox, _integration.Password);
                    }
                    else
                    {
                        _imap.VerboseLogging = true;                        
                        // Only a masked form of the access token reaches the log.
                        MqEventLog.LogInformation("Value of AccessToken:" + MaskForLog(tokenRecord.GetFieldValueS(DtsFields.AccessToken)));

                        _imap.AuthMethod = AUTH_METHOD;
                        operationSucceeded = _imap.Login(_integration.Mailbox, tokenRecord.GetFieldValueS(DtsFields.AccessToken));
                    }

                    // SessionLog is filled because Initialize turned KeepSessionLog on.
                    MqEventLog.LogInformation($"Trying to log in to :{_imap.ConnectedToHost}  {_imap.SessionLog}");

                    if (!operationSucceeded)
                    {
                        MqEventLog.LogError("IMAPClient.GetMessages Error from imap:" + _imap.LastErrorText);
                    }
                    else
                    {
                        var configuredMailBox = _session.Settings.GetSettingValue(Setting.InboundMailBoxFull);
                        // A blank setting falls back to Inbox; ProcessIncomingEmails reads the
                        // same setting to reselect it.
                        string mailBoxToOpen = string.IsNullOrWhiteSpace(configuredMailBox) ? MAILBOX : configuredMailBox;
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening " + mailBoxToOpen + ".");
                        operationSucceeded = _imap.SelectMailbox(mailBoxToOpen);
                        if (!operationSucceeded)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }

                    //step 2 - find all the email messages on the server after, get a subset and download them
                    Chilkat.MessageSet msgIdSet = null;

                    //only get emails newer than the timestamp
                    int nextUIDToProcess = GetUIDToProcess(_integration, _imap);
                    // A configured first-email timestamp overrides the stored last UID, so
                    // processing restarts from the first message on or after that time; if no such
                    // message is found, the value becomes 0.
                    if (_integrParams.TimestampFirstEmailToProcess != DateTime.MinValue)
                    {
                        nextUIDToProcess = GetUIDOfTimestamp(_imap, _integrParams.TimestampFirstEmailToProcess);
                    }

                    // This search runs even when login or mailbox selection failed above; a failed
                    // search only logs. Under IMAP range rules n:* always includes the highest UID
                    // even when n exceeds it, so with last processed UID 120 and no new mail, UID
                    // 121:* still returns 120.
                    msgIdSet = _imap.Search("UID " + nextUIDToProcess + ":*", true);
                    if (!_imap.LastMethodSuccess)
                    {
                        // An error text that only reports the unlock status is not logged as an
                        // error.
                        if (!_imap.LastErrorText.Contains("Component successfully unlocked using purchased unlock code."))
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                    }
                    else if (msgIdSet != null)
                    {
                        // At most BundleSize messages are taken, the first ones in the returned
                        // set; for example 250 found with a BundleSize of 100 yields the first 100
                        // IDs, and the rest wait for a later pass.
                        int iCount = msgIdSet.Count;
                        MqEventLog.LogInformation($"IMAPClient.GetMessages, Found {iCount} new emails to process for mailbox {_integration.Mailbox} but will process a max of {_integrParams.BundleSize}", MqEventLog.EventLogLevel.Verbose);

                        //work off the bundle size - don't read all of them
                        if (iCount > _integrParams.BundleSize)
                        {
                            iCount = _integrParams.BundleSize;
                        }

                        for (int i = 0; i < iCount; i++)
                        {
                            // Skips the already processed UID that the open-ended range returns
                            // when no newer mail exists; with next UID 121 the skipped ID is 120.
                            // The skip happens inside the capped loop, so a bundle can hold one
                            // fewer UID than BundleSize.
                            if (msgIdSet.GetId(i) != nextUIDToProcess - 1)
                            {
                                messageUIDList.Add(msgIdSet.GetId(i).ToString());
                            }
                        }
                    }                                       
                }
            }
            catch (Exception exception)
            {
                // Exceptions, including a null _imap after a failed Initialize, are logged and
                // whatever UIDs were collected so far are returned.
                MqEventLog.LogError(exception);
            }
            return messageUIDList;
        }

        /// <summary>
        /// Null or empty tokens are returned unchanged; anything else goes through
        /// Oauth2.MaskToken.
        /// </summary>
        private static string MaskForLog(string token)
        {
            return string.IsNullOrEmpty(token) ? token : Oauth2.MaskToken(token);
        }

        /// <summary>
        /// Initializes the Chilkat email components to use IMAP: settings connection values like SSL, TLS, etc.
        /// </summary>
        /// <param name="integration"></param>
        /// <returns></returns>
        private bool Initialize(MqMailIntegration integration, VNProject project)
        {
            // Returns true once the session is configured and a connection has been attempted,
            // whether or not it connected; false only for a null project or integration or when an
            // exception is thrown.
            bool success = false;
            MqEventLog.LogInformation("Starting Initialize");

            if (project != null && integration != null)
            {
                try
                {
                    // KeepSessionLog feeds the SessionLog that GetMessagesUIDS logs after login;
                    // AutoFix is off so the port does not override the Ssl value set here, and the
                    // first connect uses implicit TLS on the configured port.
                    _imap = new Chilkat.Imap()
                    {
                        KeepSessionLog = true,
                        Ssl = true,
                        Port = integration.Port,
                        AutoFix = false
                    };
                    MqChilkat.UnlockifNecessary();

                    // Peek mode, in debug runs or when AlwaysUnarchivedEmails is Yes, fetches
                    // messages without setting the Seen flag on the server.
                    if (_integrParams.Debug || _session.Settings.GetSettingValueYN(Setting.AlwaysUnarchivedEmails) == MqUtilsNET.YesNo.Values.Yes)
                    {                        
                        _imap.PeekMode = true;
                    }
                    else
                    {
                        //if not then setting the peek mode to false will mark emails as having been read in the email server
                        _imap.PeekMode = false;
                    }

                    //get Oauth2 settings
                    int oauth2CIID = integration.ConfigurationItemID;

                    // A positive configuration item is switched to the shared Microsoft or Google
                    // OAuth2 item when the host belongs to one of them; other hosts keep their own
                    // item.
                    if (oauth2CIID > 0)
                    {
                        string hostName = integration.Hostname;
                        if (SMTPSettings.IsMicrosoftEmail(hostName))
                        {
                            //microsoft
                            oauth2CIID = SMTPSettings.MICROSOFT_OAUTH2_ITEM;
                        }
                        else if (SMTPSettings.IsGoogleEmail(hostName))
                        {
                            //Gmail
                            oauth2CIID = SMTPSettings.GOOGLE_OAUTH2_ITEM;
                        }
                    }

                    if (oauth2CIID > 0)
                    {
                        // The Oauth2 object is created only when a token record exists for the
                        // chosen item, and is not kept.
                        DtsRecord tokenRecord = _session.Projects.Get(VNProject.ProjTemplate.Oauth2Token).Records.GetRecord(oauth2CIID, false);
                        if (tokenRecord != null)
                        {
                            new Oauth2(oauth2CIID, _session, useLiveDB: true);
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug("Configuration is 0, so plain password will be used.");
                    }

                    // A zero connect or read timeout falls back to the MailboxProcessor default.
                    int connectionTimeOut = MqCenUtils.IfNullL(_session.Settings.GetPropertyValue(Property.ConnectTimeoutImap, project));
                    if (connectionTimeOut == 0)
                    {
                        connectionTimeOut = MailboxProcessor.CONNECTION_TIMEOUT_DEFAULT;
                    }

                    _imap.ConnectTimeout = connectionTimeOut;

                    int readTimeOut = MqCenUtils.IfNullL(_session.Settings.GetPropertyValue(Property.ReadTimeoutImap, project));
                    if (readTimeOut == 0)
                    {
                        readTimeOut = MailboxProcessor.READ_TIMEOUT_DEFAULT;
                    }

                    _imap.ReadTimeout = readTimeOut;

                    // Proxy values come from one fixed configuration item record; when it exists,
                    // SetProxySettings copies its fields onto the session.
                    DtsRecord httpProxySettings = _session.Settings.GetRecord(
                        configurationItemType: ConfigurationItemType.Oauth2Token,
                        configurationItemID: 493);

                    if (httpProxySettings != null)
                    {
                        SetProxySettings(httpProxySettings);
                    }

                    //I had to use the port here rather than the use implicit/explicit tls because the tls doesn't work
                    success = _imap.Connect(integration.Hostname);
                    MqEventLog.LogInformationDebug($"ImapConnected to :{integration.Hostname}");
                    // If implicit TLS on the configured port fails, the same port is retried with
                    // a plain connect plus STARTTLS.
                    if (!success)
                    {
                        MqEventLog.LogInformation("Failed connecting, trying with StartTls = true ");
                        _imap.AutoFix = false;
                        _imap.StartTls = true;
                        _imap.Ssl = false;
                        success = _imap.Connect(integration.Hostname);
                    }
                    
                    MqEventLog.LogInformationDebug($"IMAPClient.Initialize IMAP is using a Connect timeout of '{connectionTimeOut}'" +
                        $" as well as a Read timeout of '{readTimeOut}'");

                    success = true;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
            else
            {
                MqEventLog.LogError("Integration or Project is null, can't start the imap");
            }
            return success;
        }

        /// <summary>
        /// Proxy settings apply only when the record has a non-empty auth method; otherwise domain,
        /// host, port and credentials stay unset. The stored password is decrypted before use, and
        /// any failure is logged without stopping Initialize.
        /// </summary>
        private void SetProxySettings(DtsRecord httpProxySettings)
        {
            try
            {
                if (_imap != null && httpProxySettings != null)
                {
                    FieldValueCollection outResults = httpProxySettings.GetMultipleFieldValues(
                        DtsFields.Method.ID,
                        DtsFields.Domain.ID,
                        DtsFields.HostName.ID,
                        DtsFields.Port.ID,
                        DtsFields.Username.ID,
                        DtsFields.Password.ID);

                    _imap.HttpProxyAuthMethod = outResults.Get(DtsFields.Method).ValueS;
                    if (!String.IsNullOrEmpty(_imap.HttpProxyAuthMethod))
                    {
                        _imap.HttpProxyDomain = outResults.Get(DtsFields.Domain).ValueS;
                        _imap.HttpProxyHostname = outResults.Get(DtsFields.HostName).ValueS;
                        _imap.HttpProxyPort = outResults.Get(DtsFields.Port).ValueL;
                        _imap.HttpProxyUsername = outResults.Get(DtsFields.Username).ValueS;
                        _imap.HttpProxyPassword = MqCenUtils.Decrypt(outResults.Get(DtsFields.Password).ValueS);
                    }                    
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Works out the first UID to search from: the stored last processed UID plus one, for
        /// example 57 gives 58. With no stored UID it uses the first message at or after the
        /// integration timestamp, and falls back to 1, the whole mailbox, when none is found.
        /// </summary>
        private int GetUIDToProcess(MqMailIntegration integration, Chilkat.Imap imap)
        {
            int nextUIDToProcess = MqCenUtils.IfNullL(integration.LastProcessedEmailUID);
            MqEventLog.LogInformation($"IMAPClient.GetUIDToProcess, From the integration in the db, the last message UID: {nextUIDToProcess} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Verbose);
            if (nextUIDToProcess == 0)
            {
                MqEventLog.LogInformation("IMAPClient.GetUIDToProcess, No email defined. Since we will start processing emails " +
                    $"for the first time, get the message UID of this timestamp (local date): {integration.TimeStamp.ToLocalTime()} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Verbose);

                nextUIDToProcess = GetUIDOfTimestamp(imap, integration.TimeStamp);
                if (nextUIDToProcess == 0)
                {
                    nextUIDToProcess = 1;
                }

                MqEventLog.LogInformation("IMAPClient.GetMessages, We will start processing emails for the first time, the first message UID " +
                    $"of this timestamp is: {nextUIDToProcess} for mailbox {integration.Mailbox}", MqEventLog.EventLogLevel.Verbose);
            }
            else
            {
                nextUIDToProcess++;
            }
            return nextUIDToProcess;
        }

        /// <summary>
        /// IMAP SINCE matches by date only, so the server search covers the whole local day and
        /// each header is then checked against the exact time. For a timestamp of 14:30, a 09:00
        /// message that day is skipped and the first one dated 14:30 or later is chosen. Returns 0
        /// when nothing matches, the search fails or an exception is thrown.
        /// </summary>
        private int GetUIDOfTimestamp(Chilkat.Imap imap, DateTime emailTimestamp)
        {
            uint theUID = 0;

            try
            {
                Chilkat.MessageSet msgIdSet = null;
                msgIdSet = imap.Search("SINCE \"" + emailTimestamp.ToLocalTime().ToString("dd-MMM-yyyy") + "\"", true);
                if (imap.LastMethodSuccess == true)
                {
                    if (msgIdSet != null && msgIdSet.Count > 0)
                    {
                        for (int i = 0; i < msgIdSet.Count; i++)
                        {
                            uint msgId = msgIdSet.GetId(i);
                            // Each candidate costs one header fetch, so a day with many messages
                            // means many round trips; the loop stops at the first match.
                            Chilkat.Email chilkatEmailHeaders = imap.FetchSingleHeader(msgId, true);
                            DateTime theDT = chilkatEmailHeaders.EmailDate;

                            // EmailDate is the fallback; when GetDt succeeds its value is taken
                            // instead, converted with GetAsDateTime(false) as UTC.
                            CkDateTime cdt = chilkatEmailHeaders.GetDt();
                            if (chilkatEmailHeaders.LastMethodSuccess)
                            {
                                theDT = cdt.GetAsDateTime(false);
                            }

                            if (theDT >= emailTimestamp)
                            {
                                theUID = msgId;                                
                                break;
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError(imap.LastErrorText);
                }
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }

            return (int)theUID;
        }

        /// <summary>
        /// Fetch emails with SEARCH TO ""
        /// </summary>
        /// <returns></returns>
        public List<string> QueryEmails(string fromUID, string toUID)
        {
            // Returns the UIDs, as strings, of Inbox messages in the inclusive range fromUID:toUID
            // that could be fetched. It runs its own Initialize and login, always opens Inbox
            // regardless of the InboundMailBoxFull setting, and disconnects when done.
            List<string> messageUIDList = new List<string>();

            try
            {
                //step 1 - initialize
                bool operationSucceeded = Initialize(_integration, _integration.Project);
                if (!operationSucceeded)
                {
                    MqEventLog.LogError(_imap.LastErrorText);
                }
                else
                {
                    // The token comes from a new Oauth2 object with useLiveDB false, not the
                    // stored token record read by GetMessagesUIDS; with a token, login uses
                    // EMailAddress as the user name, not Mailbox.
                    var token = string.Empty;
                    if (_integration.ConfigurationItemID > 0)
                    {
                        Oauth2 oauth2 = new Oauth2(
                                itemId: _integration.ConfigurationItemID,
                                session: _session,
                                useLiveDB: false);
                        token = oauth2.AccessToken;
                    }

                    MqEventLog.LogInformation($"QueryEmails will be using as token:{MaskForLog(token)}");
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        MqEventLog.LogInformationDebug($"Found a Token, going to use it:{MaskForLog(token)}");
                        operationSucceeded = _imap.Login(_integration.EMailAddress, token);

                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"Found ");

                        operationSucceeded = _imap.Login(_integration.Mailbox, _integration.Password);
                    }

                    if (!operationSucceeded)
                    {
                        MqEventLog.LogError(_imap.LastErrorText);
                    }
                    else
                    {
                        MqEventLog.LogInformation("IMAPClient.GetMessages, logged in to mailbox: " + _integration.Mailbox + ", now opening Inbox.");
                        operationSucceeded = _imap.SelectMailbox("Inbox");
                        if (!operationSucceeded)
                        {
                            MqEventLog.LogError(_imap.LastErrorText);
                        }
                        else
                        {
                            //step 2 - find all the email messages on the server after, get a subset and download them
                            Chilkat.MessageSet msgIdSet = null;

                            // fromUID must parse as an int or this throws into the catch and skips
                            // Disconnect; toUID goes into the search text unparsed, so it may be *
                            // for an open range.
                            int fromUIDint = int.Parse(fromUID);
                            
                            MqEventLog.LogInformation($"Searching for emails from UID {fromUIDint} to {toUID}");

                            msgIdSet = _imap.Search("UID " + fromUIDint + ":" + toUID, true);
                            if (!_imap.LastMethodSuccess)
                            {
                                MqEventLog.LogError(_imap.LastErrorText);
                            }
                            else if (msgIdSet != null)
                            {
                                int count = msgIdSet.Count;
                                MqEventLog.LogInformation($"IMAPClient.GetMessages, Found {count} emails in the range for the mailbox {_integration.Mailbox}", MqEventLog.EventLogLevel.Verbose);

                                for (int i = 0; i < count; i++)
                                {
                                    uint messageUID = msgIdSet.GetId(i);                                  
                                    
                                    Chilkat.Email messageChilkatEmail = null;
                                    // Each message is downloaded in full and loaded into an
                                    // MqEMail, but only its UID is returned; a UID whose fetch
                                    // yields no message is left out.
                                    messageChilkatEmail = _imap.FetchSingle(messageUID, true);
                                    if (!_imap.LastMethodSuccess)
                                    {
                                        MqEventLog.LogError(_imap.LastErrorText);
                                    }

                                    if (messageChilkatEmail != null)
                                    {
                                        MqEMail mqEmailMessage = new MqEMail();
                                        mqEmailMessage.Load(messageChilkatEmail, _integration.Project, blnLog: _imap != null, useTidyDLL: _integrParams.UseTidyDLL);

                                        messageUIDList.Add(msgIdSet.GetId(i).ToString());
                                    }
                                }                                
                            }
                            else
                            {
                                MqEventLog.LogInformation("IMAPClient.GetMessages, The email message returned from the email server is null. Cannot process these emails. ", MqEventLog.EventLogLevel.Verbose);
                            }
                        }
                    }
                    if (_imap != null) { 
                        _imap.Disconnect(); 
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }
            return messageUIDList;
        }
    }
}
