using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MqCenCore;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// A mail read from a mailbox, as the mail service turns it into a record: taken from the Chilkat
    /// Email that IMAP, POP3 or an .eml file gave, or from Outlook (see VNMSOffice.MAPIClient). Dates
    /// are in UTC.
    /// </summary>
    public class MqEMail
    {
        /// <summary>The mailbox's ID of the mail: its IMAP UID, its POP3 UIDL, or its Outlook EntryID.</summary>
        public string UID { get; internal set; } = "";
        public string MessageIDHeader { get; internal set; } = "";
        /// <summary>The sender's address.</summary>
        public string From { get; internal set; } = "";
        public string FromName { get; internal set; } = "";
        /// <summary>The To addresses, separated by ';'.</summary>
        public string Recipients { get; internal set; } = "";
        public string Subject { get; internal set; } = "";
        /// <summary>The text of the mail: its plain-text body, else its HTML body (as text when tidied).</summary>
        public string Body { get; internal set; } = "";
        /// <summary>When the mail was written (its Date header).</summary>
        public DateTime MessageDate { get; internal set; }
        /// <summary>When the mail reached the mailbox (its newest Received header), else MessageDate.</summary>
        public DateTime EmailUTCDate { get; internal set; }
        /// <summary>The paths of the mail's attached files, saved in a folder of its own in the project's
        /// DataFilesTempLocation.</summary>
        public List<string> Attachments { get; } = new List<string>();

        /// <summary>
        /// Takes the mail's parts; with useTidyDLL an HTML-only body is reduced to its text. False, with
        /// the reason logged, when the mail can't be read.
        /// </summary>
        public bool Load(Chilkat.Email email, VNProject project, bool blnLog, bool useTidyDLL)
        {
            try
            {
                uint imapUid = email.GetImapUid();
                UID = imapUid > 0 ? imapUid.ToString() : email.Uidl;
                MessageIDHeader = email.GetHeaderField("Message-ID").Trim();
                From = email.FromAddress;
                FromName = email.FromName;
                Recipients = string.Join(";", Enumerable.Range(0, email.NumTo).Select(email.GetToAddr));
                Subject = email.Subject;
                Body = email.HasPlainTextBody() ? email.GetPlainTextBody() : useTidyDLL ? HtmlToText(email.GetHtmlBody()) : email.GetHtmlBody();
                MessageDate = email.EmailDate;
                EmailUTCDate = ReceivedDate(email.GetHeaderField("Received")) ?? MessageDate;
                string folder = Path.Combine(project?.DataFilesTempLocation ?? "", Guid.NewGuid().ToString("N"));
                for (int i = 0; i < email.NumAttachments; i++)
                {
                    if (!email.SaveAttachedFile(i, folder))
                    {
                        throw new IOException(email.LastErrorText);
                    }
                    Attachments.Add(Path.Combine(folder, Path.GetFileName(email.GetAttachmentFilename(i))));
                }
                if (blnLog)
                {
                    MqEventLog.LogInformation("Read the mail " + this + " for project " + project?.Name, MqEventLog.EventLogLevel.Verbose);
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Could not read a mail for project " + project?.Name + ": " + ex.Message);
                return false;
            }
        }

        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>|</tr>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")).Trim();
        }

        /// <summary>
        /// The date after the last ';' of a Received header, in UTC.
        /// </summary>
        private static DateTime? ReceivedDate(string received)
        {
            string date = Regex.Replace(received.Substring(received.LastIndexOf(';') + 1), @"\s*\([^)]*\)\s*$", "").Trim();
            return MimeKit.Utils.DateUtils.TryParse(date, out DateTimeOffset parsed) ? parsed.UtcDateTime : (DateTime?)null;
        }

        public override string ToString()
        {
            return "UID " + UID + ", Message-ID " + MessageIDHeader + ", from " + From + " to " + Recipients + ", sent " +
                MessageDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC: " + Subject;
        }
    }
}
