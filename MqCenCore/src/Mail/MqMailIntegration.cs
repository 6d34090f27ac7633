using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// A mailbox whose mails become tickets of its project: a row of tblMailIntegrations in the
    /// project's database. The marks of the mails it has seen (tblMailIntegrationEmails) and its last
    /// UID and time stamp tell the next pass where to start.
    /// </summary>
    public class MqMailIntegration
    {
        public const string TBL_MAIL_INTEGRATIONS = "tblMailIntegrations";
        public const string TBL_MAIL_INTEGRATION_EMAILS = "tblMailIntegrationEmails";

        public MqMailIntegration(VNProject project, VNDataRow row)
        {
            Project = project;
            ID = row.GetL("nID");
            Name = row.Get("tName");
            EMailAddress = row.Get("tEMailAddress");
            Mailbox = row.Get("tMailbox");
            Password = row.Get("tPassword");
            Hostname = row.Get("tHostname");
            Port = row.GetL("nPort");
            Enabled = MqCenUtils.IfNullBoolean(row.GetO("bEnabled"));
            ConfigurationItemID = row.GetL("nConfigurationItemID");
            LastProcessedEmailUID = row.GetL("nLastProcessedEmailUID");
            TimeStamp = row.GetO("dTimeStamp") is DateTime stamp ? stamp : DateTime.MinValue;
        }

        public VNProject Project { get; }
        public int ID { get; }
        public string Name { get; }
        public string EMailAddress { get; }
        public string Mailbox { get; }
        public string Password { get; }
        public string Hostname { get; }
        public int Port { get; }
        public bool Enabled { get; }
        /// <summary>The Oauth2Token item of the mailbox's OAuth2 token, 0 when it logs in with its password.</summary>
        public int ConfigurationItemID { get; }
        public int LastProcessedEmailUID { get; private set; }
        /// <summary>Mails older than this (UTC) are not made into tickets.</summary>
        public DateTime TimeStamp { get; private set; }
        public MailIntegrationParameters IntegrationParameters { get; set; }

        private VNDataStore DataStore => Project.DataStore(VNDataStore.DataStoreType.Records);

        /// <summary>
        /// Makes a help desk ticket of the mail: its subject the summary, its sender's user the contact,
        /// and with keepHistoryOfEachEmailProcessed the mail itself in the activity log. The ticket keeps
        /// the mailbox and the mail's Message-ID (CreatedFromExtEntity, "address;;Message-ID"), so the mail
        /// is not made into a ticket twice, and the mail's attached files. With blnEnableTimestampLogic the
        /// mailbox's time stamp moves on to the mail's date. False when no ticket was made.
        /// </summary>
        public bool ProcessMail(MqEMail mail, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            FieldValueCollection values = Project.FieldValuesToSave();
            values.Add(HDTicket.DtsFields.Summary, mail.Subject == "" ? "(no subject)" : mail.Subject);
            values.Add(HDTicket.DtsFields.State, "Open");
            values.Add(HDTicket.DtsFields.Submitted_Date, mail.MessageDate == DateTime.MinValue ? DateTime.UtcNow : mail.MessageDate);
            values.Add(HDTicket.DtsFields.CreatedFromExtEntity, EMailAddress + ";;" + mail.MessageIDHeader);
            UserAccount contact = Project.Session.Projects.GetUsersProject() == null ? null : Project.Session.UserAccounts.FirstWithEmail(mail.From);
            if (contact != null)
            {
                values.Add(HDTicket.DtsFields.Contact, contact.ID);
            }
            if (keepHistoryOfEachEmailProcessed)
            {
                values.Add(HDTicket.DtsFields.ActivityLog, mail.MessageDate.ToString("yyyy-MM-dd HH:mm") + " UTC, e-mail from " +
                    (mail.FromName == "" ? mail.From : mail.FromName + " <" + mail.From + ">") + " to " + mail.Recipients + ":" + Environment.NewLine + mail.Body);
            }
            int ticket = Project.Records.Create(values);
            if (ticket <= 0)
            {
                return false;
            }
            MqEventLog.LogInformation("Made ticket " + ticket + " of project " + Project.Name + " from the mail " + mail);
            foreach (string file in mail.Attachments)
            {
                new VNDtsAttachments(Project, null, ticket).AddFile(file);
            }
            if (blnEnableTimestampLogic && mail.MessageDate > TimeStamp)
            {
                TimeStamp = mail.MessageDate;
                DataStore.ExecuteNonQuery("UPDATE [" + TBL_MAIL_INTEGRATIONS + "] SET [dTimeStamp] = @p0 WHERE [nID] = @p1", -1, TimeStamp, ID);
            }
            return true;
        }

        /// <summary>
        /// Marks the mail as made into a ticket; the next pass starts after it.
        /// </summary>
        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate)
        {
            Mark(uid, messageDate, utcDate, true);
            MoveLastUID(uid);
        }

        /// <summary>
        /// Marks the mail as failed (unprocessed, see GetUnprocessedEmails); the next pass starts after it.
        /// </summary>
        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate)
        {
            Mark(uid, messageDate, utcDate, false);
            MoveLastUID(uid);
        }

        /// <summary>
        /// Marks a mail that could not be read as failed, without its dates.
        /// </summary>
        public void MarkRecentlySeenEmailAsFailed(string uid)
        {
            Mark(uid, null, null, false);
        }

        private void Mark(string uid, DateTime? messageDate, DateTime? utcDate, bool processed)
        {
            DataStore.ExecuteNonQuery("DELETE FROM [" + TBL_MAIL_INTEGRATION_EMAILS + "] WHERE [nIntegrationID] = @p0 AND [tUID] = @p1", -1, ID, uid);
            DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_MAIL_INTEGRATION_EMAILS + "] ([nIntegrationID], [tUID], [dMessageDate], [dEmailUTCDate], [bProcessed], [dSeen]) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", -1, ID, uid, (object)messageDate ?? DBNull.Value, (object)utcDate ?? DBNull.Value,
                processed ? (object)1 : DBNull.Value, DateTime.Now);
        }

        private void MoveLastUID(string uid)
        {
            if (int.TryParse(uid, out int number) && number > LastProcessedEmailUID)
            {
                LastProcessedEmailUID = number;
                DataStore.ExecuteNonQuery("UPDATE [" + TBL_MAIL_INTEGRATIONS + "] SET [nLastProcessedEmailUID] = @p0 WHERE [nID] = @p1", -1, number, ID);
            }
        }

        /// <summary>
        /// The UIDs of the mails marked as failed.
        /// </summary>
        public ArrayList GetUnprocessedEmails()
        {
            DataTable marks = DataStore.ExecuteQuery("SELECT [tUID] FROM [" + TBL_MAIL_INTEGRATION_EMAILS + "] WHERE [nIntegrationID] = @p0 AND [bProcessed] IS NULL ORDER BY [dSeen]", ID).Tables[0];
            return new ArrayList(marks.Rows.Cast<DataRow>().Select(r => MqCenUtils.IfNull(r[0])).ToList());
        }
    }

    /// <summary>
    /// The mailboxes of a project, by their IDs.
    /// </summary>
    public class MqMailIntegrationCollection
    {
        private readonly SortedDictionary<int, MqMailIntegration> _items = new SortedDictionary<int, MqMailIntegration>();

        public void Add(MqMailIntegration integration)
        {
            _items[integration.ID] = integration;
        }

        public object Keys => _items.Keys.ToArray();

        public object GetItem(int key)
        {
            return _items.TryGetValue(key, out MqMailIntegration integration) ? integration : null;
        }
    }

    public class MqMailIntegrationManager
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _project;

        public MqMailIntegrationManager(MqCensusSessionCore session, VNProject project)
        {
            _session = session;
            _project = project;
        }

        /// <summary>
        /// The project's mailboxes, an MqMailIntegrationCollection.
        /// </summary>
        public object GetMailIntegrations()
        {
            MqMailIntegrationCollection integrations = new MqMailIntegrationCollection();
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM [" + MqMailIntegration.TBL_MAIL_INTEGRATIONS + "]").Tables[0].Rows)
            {
                integrations.Add(new MqMailIntegration(_project, new VNDataRow(row)));
            }
            return integrations;
        }

        /// <summary>
        /// The project's mailbox of that address, null when it has none.
        /// </summary>
        public MqMailIntegration GetMailIntegration(string email)
        {
            DataTable rows = _project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM [" + MqMailIntegration.TBL_MAIL_INTEGRATIONS + "] WHERE [tEMailAddress] = @p0", email).Tables[0];
            return rows.Rows.Count > 0 ? new MqMailIntegration(_project, new VNDataRow(rows.Rows[0])) : null;
        }
    }
}
