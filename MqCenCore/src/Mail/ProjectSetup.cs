using System;
using System.Data;
using CyneZo;
using MqRulesNET;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Upkeep of a project's data.
    /// </summary>
    public static class ProjectSetup
    {
        /// <summary>Failed tries after which a queued mail is given up.</summary>
        public const int MAX_MAIL_RETRIES = 5;
        public const string TBL_UNDELIVERABLE = "unDeliverable";

        /// <summary>
        /// Takes the mails that failed MAX_MAIL_RETRIES times out of the project's queue; with
        /// keepUndeliverable they are kept in the licence database's unDeliverable table, with the
        /// project's database named.
        /// </summary>
        public static void Maintenance_MailQueue(VNProject project, bool keepUndeliverable)
        {
            VNDataStore ds = project.DataStore(VNDataStore.DataStoreType.Records);
            DataTable given = ds.ExecuteQuery("SELECT * FROM [" + OutgoingMailQueue.TBL_MAIL_QUEUE + "] WHERE [nRetry] >= @p0", MAX_MAIL_RETRIES).Tables[0];
            VNDataStore license = project.Session.DataStore(VNDataStore.DataStoreType.License);
            foreach (DataRow row in given.Rows)
            {
                VNDataRow mail = new VNDataRow(row);
                if (keepUndeliverable && license != null)
                {
                    license.ExecuteNonQuery("INSERT INTO [" + TBL_UNDELIVERABLE + "] ([nID], [Database], [tFrom], [mCC], [tSubject], [mBodyText], [mAttachments], [bHTMLBody], [nRetry], " +
                        "[dTimestamp], [tReplyTo], [nMessageID], [bRequireReceipt], [mBCC], [tRecipients]) VALUES ((SELECT ISNULL(MAX([nID]), 0) + 1 FROM [" + TBL_UNDELIVERABLE +
                        "]), @p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)", -1,
                        project.DatabaseName, mail.Get("tFrom"), mail.Get("mCC"), mail.Get("tSubject"), mail.Get("mBodyText"), mail.Get("mAttachments"),
                        MqCenUtils.IfNullBoolean(mail.GetO("bHTMLBody")) ? 1 : 0, mail.GetL("nRetry"), DateTime.Now, mail.Get("tReplyTo"), mail.GetL("nMessageID"),
                        MqCenUtils.IfNullBoolean(mail.GetO("bRequireReceipt")) ? 1 : 0, mail.Get("mBCC"), mail.Get("tRecipients"));
                }
                new OutgoingMailQueue(project).Delete(mail.GetL("nID"));
                MqEventLog.LogWarning("Gave up the mail " + mail.GetL("nID") + " of project " + project.Name + " to " + mail.Get("tRecipients") + " after " + mail.GetL("nRetry") + " tries.");
            }
        }
    }
}
