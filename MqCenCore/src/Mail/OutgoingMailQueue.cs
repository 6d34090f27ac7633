using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// The mail a project has queued to be sent: the rows of tblMailQueue in its database, which its
    /// actions add. A mail leaves the queue once sent; a failed one stays, its retries counted.
    /// </summary>
    public class OutgoingMailQueue
    {
        public const string TBL_MAIL_QUEUE = "tblMailQueue";
        public const string TBL_MAIL_INTEGRATION_QUEUE = "tblMailIntegrationQueue";

        public VNProject _project;

        public OutgoingMailQueue(VNProject project)
        {
            _project = project;
        }

        private VNDataStore DataStore => _project.DataStore(VNDataStore.DataStoreType.Records);

        /// <summary>
        /// The queued mails, oldest first.
        /// </summary>
        public List<MqBaseMail> List => DataStore.ExecuteQuery("SELECT * FROM [" + TBL_MAIL_QUEUE + "] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().Select(Read).ToList();

        private MqBaseMail Read(DataRow row)
        {
            VNDataRow r = new VNDataRow(row);
            MqBaseMail mail = new MqBaseMail
            {
                ID = r.GetL("nID"),
                From = r.Get("tFrom"),
                Recipients = r.Get("tRecipients"),
                CC = r.Get("mCC"),
                BCC = r.Get("mBCC"),
                Subject = r.Get("tSubject"),
                BodyText = r.Get("mBodyText"),
                HTMLBody = MqCenUtils.IfNullBoolean(r.GetO("bHTMLBody")),
                Attachments = r.Get("mAttachments"),
                ReplyTo = r.Get("tReplyTo"),
                MessageID = r.GetL("nMessageID"),
                RequireReceipt = MqCenUtils.IfNullBoolean(r.GetO("bRequireReceipt")),
                Retry = r.GetL("nRetry")
            };
            if (mail.MessageID > 0)
            {
                int recordID = MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT [nRecordID] FROM [" + TBL_MAIL_INTEGRATION_QUEUE + "] WHERE [nId] = @p0", mail.MessageID));
                mail.LinkedDtsRecord = recordID > 0 ? _project.Records.GetRecord(recordID, true) : null;
            }
            return mail;
        }

        public int GetCount()
        {
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM [" + TBL_MAIL_QUEUE + "]"));
        }

        /// <summary>
        /// The mails without the repeats of an earlier one (the same recipients, subject and body), which
        /// leave the queue.
        /// </summary>
        public List<MqBaseMail> RemoveDuplicates(List<MqBaseMail> mails)
        {
            List<MqBaseMail> unique = new List<MqBaseMail>();
            foreach (MqBaseMail mail in mails)
            {
                if (unique.Any(m => m.Recipients == mail.Recipients && m.Subject == mail.Subject && m.BodyText == mail.BodyText))
                {
                    MqEventLog.LogInformation("Mail " + mail.ID + " repeats an earlier mail to " + mail.Recipients + "; it leaves the queue.");
                    Delete(mail.ID);
                }
                else
                {
                    unique.Add(mail);
                }
            }
            return unique;
        }

        public void Delete(int id)
        {
            DataStore.ExecuteNonQuery("DELETE FROM [" + TBL_MAIL_QUEUE + "] WHERE [nID] = @p0", -1, id);
        }

        /// <summary>
        /// Counts a failed try of the mail, and keeps the recipients it has now.
        /// </summary>
        public void UpdateRetry(MqBaseMail mail)
        {
            mail.Retry++;
            DataStore.ExecuteNonQuery("UPDATE [" + TBL_MAIL_QUEUE + "] SET [nRetry] = @p0, [dTimestamp] = @p1, [tRecipients] = @p2 WHERE [nID] = @p3", -1,
                mail.Retry, DateTime.Now, mail.Recipients, mail.ID);
        }
    }
}
