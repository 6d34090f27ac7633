/*
 * Drives the help desk project's mail handling end to end on a fresh database. Install builds the
 * project catalogue, opens a trusted session and registers one enabled mail integration in the
 * help desk's Records store. Incoming mails are written as .eml files, loaded through Chilkat into
 * MqEMail objects and handed together to MailboxProcessor. The tests then read back the ticket
 * rows, the per-UID processed marks and the integration's last UID and time stamp. The outgoing
 * side inserts rows into tblMailQueue and checks either the recipients of the built Chilkat
 * message or what a send pass over all projects leaves in the queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqRulesNET;
using Tests;
using Usr = MqCenCore.UserAccount.DtsFields;

namespace MqMailCheck.Tests
{
    /// <summary>
    /// The mail service on a fresh database of the SQL Server stand-in: a help desk project whose
    /// mailbox is read into tickets and whose queued mail is sent, with mails from .eml files.
    /// </summary>
    [TestClass()]
    public class MailCheckTests
    {
        /// <summary>
        /// The integration's time stamp at setup. DuplicateAndOldMailsAreSkippedTest sends a mail
        /// dated before it and expects that mail to be left unprocessed.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each test gets its own folder, so .eml files, logs and attachment files of one test
        /// never meet another's.
        /// </summary>
        private string _server;
        private MqCensusSessionCore _session;
        private VNProject _helpDesk;

        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            TestServer.WriteLogonInfo(_server, true);
            // Points logging into this test's folder before Setup runs, so log files land there
            // too.
            Environment.SetEnvironmentVariable("MQ_LOG_FOLDER", Path.Combine(_server, "logs"));
            new ApplicationSetup().Setup(new SetupParams());
            // The projects are inserted between the two Setup runs, so they are in the catalogue
            // when the second run and the session below look for them.
            TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tFeatures], [tMainDataTable]) VALUES " +
                "(1, 'Help desk', 4, 'MqHelpDesk', 'IntegrationOutgoingEmail;Mailman', NULL), (2, 'Setup', 9, 'MqSetup', NULL, NULL), (3, 'Users', 2, 'MqUsers', NULL, 'tblUser')");
            new ApplicationSetup().Setup(new SetupParams());
            _session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            // Every later step uses _session, so a failed logon stops the test here rather than in
            // an unrelated call.
            Assert.IsTrue(_session.OpenTrustedSession(info.User, info.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            _helpDesk = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            // The one integration, ID 1. Integration() finds it by its address, and Mark() filters
            // on nIntegrationID = 1.
            Store().ExecuteNonQuery("INSERT INTO [tblMailIntegrations] ([nID], [tName], [tEMailAddress], [tMailbox], [tHostname], [nPort], [bEnabled], [dTimeStamp]) " +
                "VALUES (1, 'Help', 'help@example.org', 'help', 'imap.example.org', 993, 1, @p0)", -1, Stamp);
        }

        private VNDataStore Store()
        {
            return _helpDesk.DataStore(VNDataStore.DataStoreType.Records);
        }

        private MqMailIntegration Integration()
        {
            // Looked up afresh on every call, so the tests read the integration's UID and time
            // stamp after processing rather than from an object fetched before it.
            return new MqMailIntegrationManager(_session, _helpDesk).GetMailIntegration("help@example.org");
        }

        /// <summary>
        /// A mail as the mailbox gives it: an .eml file loaded into a Chilkat Email, then into an MqEMail.
        /// </summary>
        private MqEMail Mail(uint uid, string messageID, string date, string subject, string content = null)
        {
            // The file is named by the UID, and the X-Imap-Uid header carries the same UID.
            // Mark("11") therefore finds the mark written for Mail(11, ...). Without content, the
            // body is one plain-text part of the subject followed by ", please help.", which
            // MailsBecomeTicketsTest finds in the ticket's activity log.
            string eml = Path.Combine(_server, uid + ".eml");
            File.WriteAllText(eml, "From: Ann Smith <ann@example.org>\r\nTo: help@example.org\r\nSubject: " + subject + "\r\nDate: " + date +
                "\r\nMessage-ID: " + messageID + "\r\nX-Imap-Uid: " + uid + "\r\n" + (content ?? "Content-Type: text/plain\r\n\r\n" + subject + ", please help.\r\n"));
            Chilkat.Email email = new Chilkat.Email();
            Assert.IsTrue(email.LoadEml(eml));
            MqEMail mail = new MqEMail();
            // If Chilkat cannot parse the file or MqEMail cannot take it, the assertion fails
            // here, before any processing.
            Assert.IsTrue(mail.Load(email, _helpDesk, true, false));
            return mail;
        }

        private void Process(params MqEMail[] mails)
        {
            MqMailIntegration integration = Integration();
            // All mails go to ProcessEmails in one call, so a duplicate within one batch and one
            // across batches are both possible, depending on how a test splits its calls.
            new MailboxProcessor(integration, _helpDesk, new MailIntegrationParameters()).ProcessEmails(new List<MqEMail>(mails), true, true);
        }

        private DataRowCollection Tickets()
        {
            // Ordered by nID, so index 0 is the first ticket created, which is the first mail
            // processed.
            return Store().ExecuteQuery("SELECT * FROM [tblDts] ORDER BY [nID]").Tables[0].Rows;
        }

        private object Mark(string uid)
        {
            // The tests expect 1 for a mail that became a ticket and DBNull.Value for a mail that
            // was seen but skipped.
            return Store().ExecuteScalar("SELECT [bProcessed] FROM [tblMailIntegrationEmails] WHERE [nIntegrationID] = 1 AND [tUID] = @p0", uid);
        }

        [TestMethod()]
        public void MailsBecomeTicketsTest()
        {
            // The second mail is sent at 12:30 at +0200, which is 10:30 UTC. The ticket's
            // Submitted_Date and the integration's new time stamp are both expected to be that
            // 10:30.
            Process(Mail(11, "<m11@example.org>", "Tue, 01 Jul 2025 09:00:00 +0000", "Printer jam"),
                Mail(12, "<m12@example.org>", "Tue, 01 Jul 2025 12:30:00 +0200", "No network"));

            DataRowCollection tickets = Tickets();
            Assert.AreEqual(2, tickets.Count);
            Assert.AreEqual("Printer jam", tickets[0]["Summary"]);
            // The source key joins the integration address, an empty field and the mail's
            // Message-ID with ';'.
            Assert.AreEqual("help@example.org;;<m11@example.org>", tickets[0]["CreatedFromExtEntity"]);
            Assert.AreEqual(new DateTime(2025, 7, 1, 10, 30, 0), (DateTime)tickets[1]["Submitted_Date"]);
            StringAssert.Contains((string)tickets[1]["ActivityLog"], "No network, please help.");
            Assert.AreEqual(1, Convert.ToInt32(Mark("11")));
            Assert.AreEqual(1, Convert.ToInt32(Mark("12")));
            MqMailIntegration integration = Integration();
            // The last processed UID is 12, the higher of the two UIDs.
            Assert.AreEqual(12, integration.LastProcessedEmailUID);
            Assert.AreEqual(new DateTime(2025, 7, 1, 10, 30, 0), integration.TimeStamp);
            Assert.AreEqual(0, integration.GetUnprocessedEmails().Count);
        }

        [TestMethod()]
        public void DuplicateAndOldMailsAreSkippedTest()
        {
            // The first call makes one ticket from mail 20. The second call then sends mail 21,
            // which repeats 20's Message-ID, and mail 22, which is dated before Stamp.
            Process(Mail(20, "<m20@example.org>", "Wed, 02 Jul 2025 09:00:00 +0000", "First"));
            Process(Mail(21, "<m20@example.org>", "Wed, 02 Jul 2025 09:05:00 +0000", "Same mail again"),
                Mail(22, "<m22@example.org>", "Mon, 02 Dec 2024 09:00:00 +0000", "Before the time stamp"));

            // Neither mail of the second call adds a ticket, and both keep a DBNull mark.
            Assert.AreEqual(1, Tickets().Count);
            Assert.AreEqual(DBNull.Value, Mark("21"));
            Assert.AreEqual(DBNull.Value, Mark("22"));
            MqMailIntegration integration = Integration();
            // The skipped UIDs are listed as unprocessed in UID order. LastProcessedEmailUID still
            // moves on to 22, so a skipped mail does not hold back the UID.
            CollectionAssert.AreEqual(new[] { "21", "22" }, integration.GetUnprocessedEmails().ToArray());
            Assert.AreEqual(22, integration.LastProcessedEmailUID);
        }

        [TestMethod()]
        public void AttachmentsOfAMailAreAttachedToItsTicketTest()
        {
            // The install folder is set inside this test's folder before processing; the stored
            // attachment files are read back through FilePath below.
            Environment.SetEnvironmentVariable("MQ_INSTALL_FOLDER", Path.Combine(_server, "install"));
            // The multipart mail has a text body and two attachments: a base64-encoded image, and
            // a text file whose quoted name contains a space. The assertions expect both
            // attachments in message order, with names as given and the base64 content stored
            // decoded.
            Process(Mail(30, "<m30@example.org>", "Thu, 03 Jul 2025 09:00:00 +0000", "Screen broken", "Content-Type: multipart/mixed; boundary=b\r\n\r\n" +
                "--b\r\nContent-Type: text/plain\r\n\r\nSee the photo and the log.\r\n--b\r\nContent-Type: image/png\r\nContent-Disposition: attachment; filename=screen.png\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\nUE5HIGRhdGE=\r\n--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"error log.txt\"\r\n\r\nE42\r\n--b--\r\n"));

            VNAttachmentCollection files = new VNAttachmentCollection(_helpDesk);
            files.Load(Convert.ToInt32(Tickets()[0]["nID"]), VNAttachment.CATEGORY_FILE);
            CollectionAssert.AreEqual(new[] { "screen.png", "error log.txt" }, files.Items.Select(a => a.Name).ToArray());
            Assert.AreEqual("PNG data", File.ReadAllText(files.Items[0].FilePath));
            Assert.AreEqual("E42", File.ReadAllText(files.Items[1].FilePath));
        }

        [TestMethod()]
        public void RecipientsNamedByUserTest()
        {
            VNProject users = _session.Projects.GetUsersProject();
            int bob = TestServer.Add(users, Usr.Full_Name, "Bob Jones", Usr.UserName, "bob", Usr.Email_1, "bob@springfield.edu");
            TestServer.Add(users, Usr.Full_Name, "Ann Smith", Usr.UserName, "ann", Usr.Email_1, "ann@springfield.edu");
            // The recipient list mixes bob's user record ID and ann's user name, separated by ';'.
            Store().ExecuteNonQuery("INSERT INTO [tblMailQueue] ([nID], [tFrom], [tRecipients], [tSubject], [mBodyText], [bHTMLBody]) VALUES (1, 'hr@example.org', @p0, 'Welcome', 'Hello', 0)", -1, bob + ";ann");

            Chilkat.Email email = new ChilkatMailBuilder(_session, new SMTPSettings(_session)).CreateMail(new OutgoingMailQueue(_helpDesk).List[0]);

            // Both forms resolve to the users' Email_1 addresses, in the order they were listed.
            CollectionAssert.AreEqual(new[] { "bob@springfield.edu", "ann@springfield.edu" }, Enumerable.Range(0, email.NumTo).Select(email.GetToAddr).ToArray());
        }

        [TestMethod()]
        public void SendPassStopsAtTheUnlockTest()
        {
            // Plain-text mail queued in the help desk project with no retry count set.
            Store().ExecuteNonQuery("INSERT INTO [tblMailQueue] ([nID], [tFrom], [tRecipients], [tSubject], [mBodyText], [bHTMLBody]) VALUES (1, 'hr@example.org', 'ann@example.org', 'Welcome', 'Hello', 0)");
            VNProject setup = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationSetup);
            // Record 4939 of the setup project starts with Total_Processed at 7.
            setup.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Total_Processed]) VALUES (4939, 7)");

            new SendMail(_session).SendAllProjects();

            DataRowCollection queue = Store().ExecuteQuery("SELECT * FROM [tblMailQueue]").Tables[0].Rows;
            // The pass leaves the queued mail in place with nRetry still null. In record 4939,
            // Total_Processed is back to 0 and Total_Processed2 holds the earlier 7.
            Assert.AreEqual(1, queue.Count);
            Assert.AreEqual(DBNull.Value, queue[0]["nRetry"]);
            DtsRecord metrics = setup.Records.GetRecord(4939);
            Assert.AreEqual(0, metrics.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed));
            Assert.AreEqual(7, metrics.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2));
        }
    }
}
