using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqRulesNET;
using Tests;

namespace MqMailCheck.Tests
{
    /// <summary>
    /// The mail service on a fresh database of the SQL Server stand-in: a help desk project whose
    /// mailbox is read into tickets and whose queued mail is sent, with mails from .eml files.
    /// </summary>
    [TestClass()]
    public class MailCheckTests
    {
        private static readonly DateTime Stamp = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private string _server;
        private MqCensusSessionCore _session;
        private VNProject _helpDesk;

        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            TestServer.WriteLogonInfo(_server);
            Environment.SetEnvironmentVariable("MQ_LOG_FOLDER", Path.Combine(_server, "logs"));
            new ApplicationSetup().Setup(new SetupParams());
            TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [tDatabase], [tFeatures]) VALUES " +
                "(1, 'Help desk', 4, 'MqHelpDesk', 'IntegrationOutgoingEmail;Mailman'), (2, 'Setup', 9, 'MqSetup', NULL)");
            new ApplicationSetup().Setup(new SetupParams());
            _session = new MqCensusSessionCore();
            VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.IsTrue(_session.OpenTrustedSession(info.User, info.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            _helpDesk = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
            Store().ExecuteNonQuery("INSERT INTO [tblMailIntegrations] ([nID], [tName], [tEMailAddress], [tMailbox], [tHostname], [nPort], [bEnabled], [dTimeStamp]) " +
                "VALUES (1, 'Help', 'help@example.org', 'help', 'imap.example.org', 993, 1, @p0)", -1, Stamp);
        }

        private VNDataStore Store()
        {
            return _helpDesk.DataStore(VNDataStore.DataStoreType.Records);
        }

        private MqMailIntegration Integration()
        {
            return new MqMailIntegrationManager(_session, _helpDesk).GetMailIntegration("help@example.org");
        }

        /// <summary>
        /// A mail as the mailbox gives it: an .eml file loaded into a Chilkat Email, then into an MqEMail.
        /// </summary>
        private MqEMail Mail(uint uid, string messageID, string date, string subject)
        {
            string eml = Path.Combine(_server, uid + ".eml");
            File.WriteAllText(eml, "From: Ann Smith <ann@example.org>\r\nTo: help@example.org\r\nSubject: " + subject + "\r\nDate: " + date +
                "\r\nMessage-ID: " + messageID + "\r\nX-Imap-Uid: " + uid + "\r\nContent-Type: text/plain\r\n\r\n" + subject + ", please help.\r\n");
            Chilkat.Email email = new Chilkat.Email();
            Assert.IsTrue(email.LoadEml(eml));
            MqEMail mail = new MqEMail();
            Assert.IsTrue(mail.Load(email, _helpDesk, true, false));
            return mail;
        }

        private void Process(params MqEMail[] mails)
        {
            MqMailIntegration integration = Integration();
            new MailboxProcessor(integration, _helpDesk, new MailIntegrationParameters()).ProcessEmails(new List<MqEMail>(mails), true, true);
        }

        private DataRowCollection Tickets()
        {
            return Store().ExecuteQuery("SELECT * FROM [tblDts] ORDER BY [nID]").Tables[0].Rows;
        }

        private object Mark(string uid)
        {
            return Store().ExecuteScalar("SELECT [bProcessed] FROM [tblMailIntegrationEmails] WHERE [nIntegrationID] = 1 AND [tUID] = @p0", uid);
        }

        [TestMethod()]
        public void MailsBecomeTicketsTest()
        {
            Process(Mail(11, "<m11@example.org>", "Tue, 01 Jul 2025 09:00:00 +0000", "Printer jam"),
                Mail(12, "<m12@example.org>", "Tue, 01 Jul 2025 12:30:00 +0200", "No network"));

            DataRowCollection tickets = Tickets();
            Assert.AreEqual(2, tickets.Count);
            Assert.AreEqual("Printer jam", tickets[0]["Summary"]);
            Assert.AreEqual("help@example.org;;<m11@example.org>", tickets[0]["CreatedFromExtEntity"]);
            Assert.AreEqual(new DateTime(2025, 7, 1, 10, 30, 0), (DateTime)tickets[1]["Submitted_Date"]);
            StringAssert.Contains((string)tickets[1]["ActivityLog"], "No network, please help.");
            Assert.AreEqual(1, Convert.ToInt32(Mark("11")));
            Assert.AreEqual(1, Convert.ToInt32(Mark("12")));
            MqMailIntegration integration = Integration();
            Assert.AreEqual(12, integration.LastProcessedEmailUID);
            Assert.AreEqual(new DateTime(2025, 7, 1, 10, 30, 0), integration.TimeStamp);
            Assert.AreEqual(0, integration.GetUnprocessedEmails().Count);
        }

        [TestMethod()]
        public void DuplicateAndOldMailsAreSkippedTest()
        {
            Process(Mail(20, "<m20@example.org>", "Wed, 02 Jul 2025 09:00:00 +0000", "First"));
            Process(Mail(21, "<m20@example.org>", "Wed, 02 Jul 2025 09:05:00 +0000", "Same mail again"),
                Mail(22, "<m22@example.org>", "Mon, 02 Dec 2024 09:00:00 +0000", "Before the time stamp"));

            Assert.AreEqual(1, Tickets().Count);
            Assert.AreEqual(DBNull.Value, Mark("21"));
            Assert.AreEqual(DBNull.Value, Mark("22"));
            MqMailIntegration integration = Integration();
            CollectionAssert.AreEqual(new[] { "21", "22" }, integration.GetUnprocessedEmails().ToArray());
            Assert.AreEqual(22, integration.LastProcessedEmailUID);
        }

        [TestMethod()]
        public void SendPassStopsAtTheUnlockTest()
        {
            Store().ExecuteNonQuery("INSERT INTO [tblMailQueue] ([nID], [tFrom], [tRecipients], [tSubject], [mBodyText], [bHTMLBody]) VALUES (1, 'hr@example.org', 'ann@example.org', 'Welcome', 'Hello', 0)");
            VNProject setup = _session.Projects.Get(VNProject.ProjTemplate.ConfigurationSetup);
            setup.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("INSERT INTO [tblDts] ([nID], [Total_Processed]) VALUES (4939, 7)");

            new SendMail(_session).SendAllProjects();

            DataRowCollection queue = Store().ExecuteQuery("SELECT * FROM [tblMailQueue]").Tables[0].Rows;
            Assert.AreEqual(1, queue.Count);
            Assert.AreEqual(DBNull.Value, queue[0]["nRetry"]);
            DtsRecord metrics = setup.Records.GetRecord(4939);
            Assert.AreEqual(0, metrics.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed));
            Assert.AreEqual(7, metrics.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2));
        }
    }
}
