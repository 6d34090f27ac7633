/*
 * Runs one mail-sending pass over the projects that have the Mailman feature. The constructor
 * loads SMTP settings. SendAllProjects then creates the Chilkat mail manager and helpers, and
 * BeforeSend maintains and counts each project's outgoing queue. Each project's queue is sent
 * through SendMails, and AfterSend closes the connection and writes metrics. SendMails depends on
 * the queues that BeforeSend gathers into _mailQueues, so CreateHelperObjects and BeforeSend must
 * run first. The counters _pendingMails and _sentMails and the flag _keepSending are shared across
 * all projects of a run, so a stop condition hit in one project ends sending for the rest.
 */
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CyneZo;
using static MqCenCore.ConfigurationItem;
using static MqCenCore.ConfigurationItemManager;
using static MqCenCore.SMTPSettings;
using static MqCenCore.VNProject;
using static MqCenCore.VZClientVNS;

namespace MqMailCheck
{
    /// <summary>
    /// This is the class that actually sends mail.
    /// </summary>
    public class SendMail
    {
        #region Constants

        /// <summary>
        /// Mail host name for which KeepSending reports false, so nothing is sent through a
        /// localhost server.
        /// </summary>
        const string LOCALHOST = @"localhost";
        /// <summary>
        /// Table name checked and created in the License data store; whether it was created is
        /// passed to queue maintenance as _unSendable.
        /// </summary>
        const string UNDELIVERABLE = "undeliverable";
        /// <summary>
        /// At or above this many pending mails, CreateNotificationIfNecessary stops sending for the
        /// run and notifies; e.g. 1000 pending stops, 999 only warns.
        /// </summary>
        const int MAXWAITINGTOBESEND = 1000;
        /// <summary>
        /// Only a count strictly above this raises a warning while sending continues; 200 pending
        /// raises nothing, 201 warns.
        /// </summary>
        const int WARNINGSEND = 200;
        #endregion

        #region Variables and Objects

        private ChilkatService _chilkatService;
        private ChilkatMailBuilder _mailBuilder;
        private SmtpFallbackService _smtpFallbackService;
        /// <summary>
        /// Replaced by the IONOS fallback and can become null there, after which SendMails logs and
        /// sends nothing.
        /// </summary>
        private MailMan _mailman ; //chilkatmail
        /// <summary>
        /// Set once a fail reason other than None has been logged, after which ErrorCatching logs
        /// nothing more for this instance.
        /// </summary>
        private bool _registeredError;
        /// <summary>
        /// Project currently being sent, set by SendMails and used by error logging, the UI update
        /// and UpdateSentInformation.
        /// </summary>
        private VNProject _vnproject;

        private readonly MqCensusSessionCore _session;
        WrongRecipients _wrongRecipients;
        /// <summary>
        /// Set from the host name in LoadMailSettings and cleared after a successful fallback
        /// switch, so a second successful switch cannot follow.
        /// </summary>
        bool _ionos; // integration is with ionos
        /// <summary>
        /// Summed over all projects by CalculateTotalPendingMails and reduced by the sent count
        /// after an IONOS switch.
        /// </summary>
        int _pendingMails;
        /// <summary>
        /// Per-run cap on sent mails; reaching it in SendOneMail stops sending.
        /// </summary>
        int _sendCycle;
        int _sentMails;
        /// <summary>
        /// Optional configuration record that receives queue totals and processed-mail metrics;
        /// when null, those updates are skipped.
        /// </summary>
        DtsRecord _dtsRecordConfig;
        /// <summary>
        /// Filled per project by CalculateTotalPendingMails and looked up by project in SendMails.
        /// </summary>
        List<OutgoingMailQueue> _mailQueues;

        /// <summary>
        /// True only when the undeliverable table was created during LoadMailSettings; passed to
        /// each project's queue maintenance.
        /// </summary>
        bool _unSendable;
        public SMTPSettings Settings { get; private set; }

        List<VNProject> _serviceProjects;

        /// <summary>
        /// Stop flag read through KeepSending. It is cleared by the queue limit, the send cycle
        /// limit, a disk-full error or a disabled configuration, and it is also set by the out
        /// parameter of mail manager creation.
        /// </summary>
        bool _keepSending;

        #endregion
        /// <summary>
        /// Constructor for the SendMail class.
        /// </summary>
        /// <param name="session">Session</param>
        public SendMail(MqCensusSessionCore session)
        {
            try
            {
                // With a null session nothing is loaded and Settings stays null; SendAllProjects
                // then logs the null session and sends nothing.
                if (session is not null)
                {
                    _session = session;
                    LoadMailSettings();
                    if (Settings.IsDisabled)
                    {
                        _keepSending = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Construction never throws; a failure is only logged and leaves the instance
                // partly set up.
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.Service);
            }
        }
        /// <summary>
        /// Creates the objects we need to send mail, including the Chilkat MailMan object.
        /// </summary>
        void CreateHelperObjects()
        {
            try
            {
                _chilkatService = new ChilkatService();
                _smtpFallbackService = new SmtpFallbackService(_session);
                // Runs at the start of each SendAllProjects call, so every run gets a fresh mail
                // manager; the out parameter sets _keepSending from the creation result.
                _mailman = _chilkatService.CreateMailManager(Settings, out _keepSending);
                _mailBuilder = new ChilkatMailBuilder(_session, Settings);
                // Only projects with the Mailman feature are counted and sent; the same list
                // drives BeforeSend and the send loop.
                _serviceProjects = _session.Projects.GetProjectListToService(VNProject.ProjectFeature.Mailman);
            }
            catch (Exception ex)
            {
                // A failure is only logged; the run continues with whatever helpers were created
                // before it.
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Load all the mail settings from the MQ framework
        /// </summary>
        void LoadMailSettings()
        {
            try
            {
                Settings = new SMTPSettings(_session);
                MqEventLog.LogInformation($"SMTP settings:{Environment.NewLine}" + $"Host: {Settings.Host}{Environment.NewLine}" + $"Port: {Settings.Port}{Environment.NewLine}" + $"TLS: {Settings.EnableTLS}{Environment.NewLine}" + $"User: {Settings.Username}{Environment.NewLine}" + $"Disabled: {Settings.IsDisabled}");
                // Marks the host as IONOS when its lowercase name contains ChilkatService.IONOS; a
                // null host leaves it false.
                _ionos = Settings.Host?.ToLower().Contains(ChilkatService.IONOS) ?? false;
                _sendCycle = Settings.SendCycle;
                // Counters are zeroed here, once per instance, not at the start of each
                // SendAllProjects run.
                _sentMails = 0;
                _pendingMails = 0;
                // The configuration record is optional; when it is missing, queue totals and
                // metrics are not written.
                if (_session.Projects.Get(ProjTemplate.ConfigurationSetup).Records.Exists(4939))
                {
                    _dtsRecordConfig = _session.Projects.Get(ProjTemplate.ConfigurationSetup).Records.GetRecord(4939, false);
                }
                if (Settings.NeedsOAuth)
                {
                    new ConfigurationSetup(_session.Projects.Get(ProjTemplate.ConfigurationSetup)).RecreateIsLocked();
                }
                // One tracker is shared by every project sent through this instance.
                _wrongRecipients = new WrongRecipients();
                _mailQueues = new List<OutgoingMailQueue>();
                _unSendable = CheckTblUndeliverable();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        bool CheckTblUndeliverable() // Creates the undeliverable table when missing; returns true if it was created
        {
            bool result = false;
            var dataSource = _session.DataStores.Get(VNDataStore.DataStoreType.License);
            // The create step runs only when the table is missing; an existing table returns
            // false.
            if (!new DBTable(dataSource, UNDELIVERABLE).Exists() && CreateTableOnLicenses(dataSource))
            {
                result = true;
            }
            return result;
        }

        private bool CreateTableOnLicenses(VNDataStore ds)
        {
            bool result = false;
            try
            {
                string statementCreateUnDeliverable = @"
                CREATE TABLE Licenses_mdb.dbo.unDeliverable (
                    nID int NOT NULL,
                    [Database] nvarchar(255) NULL,
                    tFrom nvarchar(255) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    mCC nvarchar(MAX) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    tSubject nvarchar(255) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    mBodyText nvarchar(MAX) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    mAttachments nvarchar(MAX) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    bHTMLBody bit DEFAULT '0' NOT NULL,
                    nRetry int NULL,
                    dTimestamp datetime NULL,
                    tReplyTo nvarchar(255) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    nMessageID int NULL,
                    bRequireReceipt bit DEFAULT '0' NOT NULL,
                    mBCC nvarchar(MAX) COLLATE SQL_Latin1_General_CP1_CI_AS NULL,
                    tRecipients nvarchar(MAX) COLLATE SQL_Latin1_General_CP1_CI_AS NOT NULL,
                    CONSTRAINT PK_tblMailQueue PRIMARY KEY (nID)
                );";
                ds.ExecuteNonQuery(statementCreateUnDeliverable, 0);

                //Double check it exists
                var tableLicensesUnDeliverable = ds.GetTable(UNDELIVERABLE);
                // Success is judged by reading the table back, not by the execute call, so a
                // statement that runs without creating the table still returns false.
                if (tableLicensesUnDeliverable.Exists())
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Any error, such as the table already existing under that name, is logged and
                // returns false.
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Creates a notification in Vector if necessary
        /// </summary>
        private void CreateNotificationIfNecessary()
        {
            try
            {
                SystemNotification notification = new SystemNotification(_session);
                MqEventLog.LogInformationDebug($"There are {_pendingMails} mails in the queue.");
                string title = string.Empty;
                string body = string.Empty;
                // E.g. 1200 pending stops sending and sends a stop notice, 500 sends a warning,
                // and 150 sends nothing.
                if (_pendingMails >= MAXWAITINGTOBESEND)
                {
                    _keepSending = false;
                    title = $"More than {MAXWAITINGTOBESEND} notifications waiting in {_session.PublicURL()}";
                    body = $"Stopped sending, found {_pendingMails} mails in the queue.";
                }
                else if (_pendingMails > WARNINGSEND)
                {
                    title = $"More than {WARNINGSEND} notifications waiting in {_session.PublicURL()}";
                    body = $"Before sending mails, found {_pendingMails} mails in the queue.";
                }
                // Body stays empty at 200 or fewer pending mails, so no notification is sent.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    notification.NotifyVector(title, body, Category.Utilities,Subcategory.Notifications);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
        /// <summary>
        /// Queues are counted first, so the notification check sees the total across every serviced
        /// project.
        /// </summary>
        private void BeforeSend()
        {
            CalculateTotalPendingMails();
            CreateNotificationIfNecessary();
        }
        /// <summary>
        /// as backup it is necessary to know how many mails are in the queue
        /// </summary>
        private void CalculateTotalPendingMails()
        {
            try
            {
                if (_session is not null)
                {
                    foreach (VNProject project in _serviceProjects)
                    {
                        MqEventLog.LogInformation("Starting Maintenance_MailQueue");
                        // Queue maintenance runs before counting, so the count and the queue kept
                        // in _mailQueues reflect the maintained queue.
                        ProjectSetup.Maintenance_MailQueue(project, _unSendable);
                        OutgoingMailQueue outgoingMailQueue = new OutgoingMailQueue(project);
                        // Adds to the existing total instead of resetting it; e.g. queues of 120
                        // and 90 give 210 on a first run.
                        _pendingMails = _pendingMails + (outgoingMailQueue?.GetCount() ?? 0);
                        _mailQueues.Add(outgoingMailQueue);
                    }
                    MqEventLog.LogInformationDebug($"Found a total of:{_pendingMails}");
                    if (_dtsRecordConfig is not null)
                    {
                        // Writes the combined count as Total_Added on the configuration record.
                        _dtsRecordConfig.UpdateField(ConfigurationItem.DtsFields.Total_Added, _pendingMails);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.Service);
            }
        }
        /// <summary>
        /// Sends all the mails in the outgoing mails queue for a certain project.
        /// </summary>
        /// <param name="project">The project in question.</param>
        public void SendMails(VNProject project)
        {
            MqEventLog.LogInformationDebug($"[SendMails] Starting send mail for project: {project.Name}");
            _vnproject = project;
            // The project is opened and set on the builder before any mail is built, so mails
            // built in this call use this project.
            _session.OpenProject(project.ID, true);
            _mailBuilder.Project = project;
            try
            {
                if (_mailman is not null)
                {
                    // Relies on BeforeSend having added a queue for this project; First throws
                    // when none exists, and the exception is logged below.
                    var queue = _mailQueues.First(x => x._project == project);
                    var mailList = queue.List;
                    // The deduplicated list is what gets sent, and the logged count is taken after
                    // deduplication.
                    mailList = queue.RemoveDuplicates(mailList);
                    MqEventLog.LogInformationDebug($"[SendMails] Retrieved {mailList.Count} mails for project: {project.Name}");
                    if (mailList.Count > 0)
                    {
                        foreach (MqBaseMail mail in mailList)
                        {
                            MqEventLog.LogInformationDebug($"[SendMails] Evaluating mail ID: {mail.ID}, Recipients: {mail.Recipients}");
                            // Checked before every mail, so a limit hit inside SendOneMail stops
                            // the loop at the next mail.
                            if (KeepSending())
                            {
                                SendOneMail(mail, queue);
                            }
                            else
                            {
                                MqEventLog.LogInformationDebug("[SendMails] KeepSending returned false. Evaluating Ionos fallback...");
                                // The switch is tried only for an IONOS host and while sent mails
                                // do not exceed the send cycle; e.g. with a cycle of 50, 50 sent
                                // still qualifies and 51 does not.
                                if (_ionos && _sentMails <= _sendCycle)
                                {
                                    MqEventLog.LogInformation("[SendMails] Attempting Ionos fallback...");
                                    _mailman = _smtpFallbackService.IonosTryNext(_mailman, out _keepSending);
                                    if (_mailman is not null)
                                    {
                                        // Sending resumes on the new manager. Clearing _ionos
                                        // blocks another switch, and the sent count is taken off
                                        // the pending total. continue moves to the next mail,
                                        // leaving the mail that found sending stopped in its
                                        // queue.
                                        _keepSending = true;
                                        _ionos = false;
                                        MqEventLog.LogInformationDebug("[SendMails] Ionos fallback succeeded. Continuing...");
                                        _pendingMails = _pendingMails - _sentMails;
                                        continue;
                                    }
                                    else
                                    {
                                        MqEventLog.LogInformationDebug("[SendMails] Ionos fallback failed. Breaking loop.");
                                        // A failed switch leaves _mailman null; any later project
                                        // that reaches SendMails then logs and sends nothing.
                                        break;
                                    }
                                }
                                MqEventLog.LogInformationDebug("[SendMails] Not using Ionos fallback. Breaking loop.");
                                break;
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"[SendMails] No mails found to send for project: {project.Name}");
                    }
                }
                else
                {
                    MqEventLog.LogInformationDebug("[SendMails] Mailman is null. Cannot proceed.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError($"[SendMails] Exception: {ex} Stack: {ex.StackTrace}", MqEventLog.EventLogLevel.Service);
            }
        }

        /// <summary>
        /// Builds and sends one mail without recipient checks, queue updates, counters or pauses,
        /// and returns whether the mail manager reported success. It needs CreateHelperObjects to
        /// have run and uses the project last set on the builder.
        /// </summary>
        public bool SendOneMail(MqBaseMail mail)
        {
            bool result = false;
            var chilkatMail = _mailBuilder.CreateMail(mail);
            MqEventLog.LogInformationDebug("finished Creating the mail. ready to send");
            if (_mailman.SendEmail(chilkatMail))
            {
                result = true;
            }
            return result;
        }

        private void SendOneMail(MqBaseMail mail, OutgoingMailQueue queue)
        {
            try
            {
                MqEventLog.LogInformation("Mail id:" + mail.ID + "-" + mail.MessageID + " To:" + mail.Recipients + " subject:" + mail.Subject, MqEventLog.EventLogLevel.Normal);
                List<string> recipientsToRemove;
                // Only mails whose recipients pass validation are built and sent; otherwise the
                // invalid recipients come back in recipientsToRemove and the mail gets a retry
                // update.
                if (_wrongRecipients.ValidateAndCleanRecipients(mail, out recipientsToRemove))
                {
                    var chilkatMail = _mailBuilder.CreateMail(mail);
                    MqEventLog.LogInformationDebug("finished Creating the mail. ready to send");
                    if (_mailman.SendEmail(chilkatMail))
                    {
                        MqMailUpdate mqMailUpdate = new MqMailUpdate(_session, _vnproject);
                        MqEventLog.LogInformation("Mail id:" + mail.ID + " was sent, removing from mail queue,and updating the UI");
                        // Only mails linked to a message (positive MessageID) update that message;
                        // the integration queue update and queue deletion below run for every sent
                        // mail.
                        if (mail.MessageID > 0)
                        {
                            mqMailUpdate.UpdateEMail(mail.MessageID);
                        }
                        UpdateSentInformation(mail);
                        // A mail leaves the queue only after a successful send; a failed mail
                        // keeps its queue row and has its retry updated instead.
                        queue.Delete(mail.ID);
                        _sentMails++;
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"Mail sending failed.{_mailman.SmtpFailReason}");
                        queue.UpdateRetry(mail);
                        // Logged through ErrorCatching, which logs only until the first real fail
                        // reason and stops sending on a full disk.
                        ErrorCatching(_mailman.LastErrorText);
                        // The fail reason is compared as text against the enum member name.
                        if (_mailman.SmtpFailReason == SMTPErrors.MailAddressRejected.ToString())
                        {
                            _wrongRecipients.AddWrongMailRecipient(mail);
                            MqEventLog.LogInformationDebug($"FAIL REASON, Bad Recipients:{mail.Recipients}, {_mailman.LastErrorText}");
                        }
                        if (_mailman.SmtpFailReason == "501 Invalid MAIL FROM address provided")
                        {
                            MqEventLog.LogError($"Mail Error invalid FROM {mail.From}");
                        }
                    }
                }
                else
                {
                    _wrongRecipients.AfterFoundInvalidRecipients(mail, queue, recipientsToRemove);
                    queue.UpdateRetry(mail);
                }
                // Pauses ten seconds whenever the sent count is a multiple of ten, e.g. at 10, 20
                // and 30. The check also runs after failed or skipped mails, so such mails pause
                // too while the count stays at a multiple of ten, including 0.
                if (_sentMails % 10 == 0)
                {
                    try
                    {
                        Thread.Sleep(10 * 1000);
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError(ex);
                    }
                }
                // Reaching the per-run cap stops further sends; e.g. a cycle of 50 stops after the
                // 50th success.
                if (_sentMails >= _sendCycle)
                {
                    _keepSending = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.Service);
            }
        }

        private void UpdateSentInformation(MqBaseMail mail)
        {
            try
            {
                MqEventLog.LogInformation("Updating integration queue:" + mail.MessageID + " subject:" + mail.Subject);
                SQLStatementBuilder updateStatement = new SQLStatementBuilder();
                // Marks the integration queue row whose nId equals the mail's MessageID as sent
                // and stamps the processing time, in the project's VNDB store.
                updateStatement.Start_Update("tblMailIntegrationQueue");
                updateStatement.AddEqualCondition("nId", mail.MessageID);
                updateStatement.AddUpdateSet("bSent", 1);
                updateStatement.AddUpdateSet("dTimeStampProcessed", DateTime.Now);
                _vnproject.DataStore(VNDataStore.DataStoreType.VNDB).ExecuteNonQuery(updateStatement);
            }
            catch (Exception ex) { MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.Service); }
        }

        private void ErrorCatching(string lastErrorText)
        {
            // Once _registeredError is set, later errors are neither logged nor checked for a full
            // disk.
            if (!_registeredError)
            {
                MqEventLog.LogError("Mailman error "+lastErrorText+" Project:"+_vnproject.Name, MqEventLog.EventLogLevel.Normal);
                // A None fail reason is logged but leaves the flag clear, so the next error is
                // logged too.
                if (_mailman.SmtpFailReason != SMTPErrors.None.ToString())
                {
                    _registeredError = true;
                }
                if (_mailman.SmtpFailReason == SMTPErrors.DiskFull.ToString())
                {
                    _keepSending = false;
                }
            }
        }

        /// <summary>
        /// Sends all the mails.
        /// </summary>
        public void SendAllProjects()
        {
            try
            {
                if(_session is not null)
                {
                    CreateHelperObjects();
                    // BeforeSend is skipped when sending is already off, e.g. on a localhost host,
                    // which leaves _mailQueues empty; the loop below then stops at the first
                    // project.
                    if (KeepSending())
                    {
                        BeforeSend();
                    }
                    // Stops at the first project where sending is off or the project is null,
                    // logging the last SMTP error; the remaining projects are not sent in this
                    // run.
                    foreach (VNProject project in _serviceProjects)
                    {
                        if (KeepSending() && project is not null)
                        {
                            SendMails(project);
                        }
                        else
                        {
                            MqEventLog.LogError($"STMP Fail={_mailman?.SmtpFailReason}: {_mailman?.LastErrorText}"
                            , MqEventLog.EventLogLevel.ServiceError);
                            break;
                        }
                    }
                    // AfterSend runs whether the loop finished or broke, but not when an exception
                    // reaches the catch below.
                    AfterSend();
                }
                else
                {
                    MqEventLog.LogError("Null Session or Mailman");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.Service);
            }
        }
        /// <summary>
        /// This is needed to close the connection chilkat has
        /// </summary>
        private void AfterSend()
        {
            _chilkatService?.Close(_mailman);
            MqEventLog.LogInformationDebug("cleaning LOCK");
            // Clears rule history locks on the configuration project once sending is done.
            DtsRecHistoryManager.DeleteHistoryLocksForRules(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationSetup));
            MqEventLog.LogInformationDebug("starting updating Metrics");
            UpdateProcessedEmailMetrics();
        }

        private void UpdateProcessedEmailMetrics()
        {
            try
            {
                if (_dtsRecordConfig is not null)
                {
                    // Example: a stored Total_Processed of 40 and 15 sent now writes
                    // Total_Processed 15 and Total_Processed2 55.
                    int lastTotalProcessed = _dtsRecordConfig.GetFieldValueL(DtsFields.Total_Processed);
                    FieldValueCollection values = new FieldValueCollection(_dtsRecordConfig.Project);
                    values.Add(DtsFields.Total_Processed, _sentMails);
                    values.Add(DtsFields.Total_Processed2, (_sentMails + lastTotalProcessed));
                    values.Add(DtsFields.LastRun, DateTime.Now);
                    _dtsRecordConfig.Update(values);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private bool KeepSending()
        {
            bool keep = true;
            try
            {
                // A localhost host stops sending whatever _keepSending holds; with no mail manager
                // the flag alone decides, and any exception means stop.
                if (_mailman is not null && _mailman.MailHost == LOCALHOST)
                {
                    keep = false;
                }
                else
                {
                    keep = _keepSending;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                keep = false;
            }
            return keep;
        }
    }
}
