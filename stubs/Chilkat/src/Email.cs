// Stand-in for Chilkat's Email, which can't be had (see Licence.cs): a mail over MimeKit, loaded from an
// .eml file or MIME text, or built up member by member for sending. Its headers, addresses and date live
// in a MimeKit message; its bodies and attachments are kept beside it as they were read or added.
// A mail fetched over IMAP or POP3 carries the server's UID or UIDL; here, where nothing is ever fetched,
// an .eml file gives them in the header fields X-Imap-Uid and X-Uidl.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        private MimeMessage _message = new MimeMessage();
        private string _textBody;
        private string _htmlBody;
        private readonly List<MimeEntity> _attachments = new List<MimeEntity>();

        public bool LastMethodSuccess { get; private set; } = true;
        public string LastErrorText { get; private set; } = "";

        public bool LoadEml(string emlPath) => Load(nameof(LoadEml), () => MimeMessage.Load(emlPath));

        private bool Load(string method, Func<MimeMessage> load)
        {
            try
            {
                MimeMessage message = load();
                _message = message;
                _textBody = message.TextBody;
                _htmlBody = message.HtmlBody;
                _attachments.Clear();
                _attachments.AddRange(message.Attachments);
                ReturnReceipt = message.Headers.Contains(HeaderId.DispositionNotificationTo);
                return Succeed(true);
            }
            catch (Exception ex)
            {
                return Fail(method, ex.Message, false);
            }
        }

        #region Headers and addresses
        public string Subject
        {
            get => _message.Subject ?? "";
            set => _message.Subject = value ?? "";
        }

        /// <summary>The sender as "name &lt;address&gt;", or the address alone; empty when there is none.
        /// A value that is no address leaves the mail without a sender.</summary>
        public string From
        {
            get => Format(Sender) ?? "";
            set
            {
                _message.From.Clear();
                if (MailboxAddress.TryParse(value ?? "", out MailboxAddress mailbox))
                    _message.From.Add(mailbox);
            }
        }

        public string FromAddress => Sender?.Address ?? "";

        public string FromName => Sender?.Name ?? "";

        private MailboxAddress Sender => _message.From.Mailboxes.FirstOrDefault();

        public string ReplyTo
        {
            get => _message.ReplyTo.ToString();
            set
            {
                _message.ReplyTo.Clear();
                if (InternetAddressList.TryParse(value ?? "", out InternetAddressList addresses))
                    _message.ReplyTo.AddRange(addresses);
            }
        }

        /// <summary>Asks for a read receipt, sent to the sender.</summary>
        public bool ReturnReceipt { get; set; }

        public bool AddTo(string friendlyName, string emailAddress) => AddAddress(nameof(AddTo), _message.To, friendlyName, emailAddress);

        public bool AddCC(string friendlyName, string emailAddress) => AddAddress(nameof(AddCC), _message.Cc, friendlyName, emailAddress);

        public bool AddBcc(string friendlyName, string emailAddress) => AddAddress(nameof(AddBcc), _message.Bcc, friendlyName, emailAddress);

        private bool AddAddress(string method, InternetAddressList list, string name, string address)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(address))
                {
                    list.Add(new MailboxAddress(name ?? "", address));
                    return Succeed(true);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is ParseException)
            {
            }
            return Fail(method, "not an e-mail address: " + address, false);
        }

        public int NumTo => _message.To.Mailboxes.Count();

        public string GetToAddr(int index) => _message.To.Mailboxes.ElementAtOrDefault(index)?.Address;

        /// <summary>"name &lt;address&gt;", the name quoted only where it holds a character that
        /// separates addresses; the address alone when there is no name.</summary>
        private static string Format(MailboxAddress mailbox)
        {
            if (mailbox == null)
                return null;
            string name = mailbox.Name;
            if (string.IsNullOrEmpty(name))
                return mailbox.Address;
            if (name.IndexOfAny(new[] { ',', ';', ':', '<', '>', '@', '"', '(', ')', '[', ']', '\\' }) >= 0)
                name = "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return name + " <" + mailbox.Address + ">";
        }

        /// <summary>The value of the first header field of that name, empty when there is none.</summary>
        public string GetHeaderField(string fieldName) => _message.Headers[fieldName] ?? "";

        /// <summary>The IMAP UID of a fetched mail, 0 when it has none.</summary>
        public uint GetImapUid()
        {
            if (uint.TryParse(GetHeaderField("X-Imap-Uid").Trim(), out uint uid))
                return Succeed(uid);
            return Fail(nameof(GetImapUid), "the mail has no IMAP UID", 0u);
        }

        /// <summary>The POP3 UIDL of a fetched mail, empty when it has none.</summary>
        public string Uidl => GetHeaderField("X-Uidl").Trim();
        #endregion

        #region Date
        /// <summary>The mail's Date header in UTC, DateTime.MinValue when there is none.</summary>
        public DateTime EmailDate => HasDate ? _message.Date.UtcDateTime : DateTime.MinValue;

        /// <summary>The mail's Date header, null when there is none.</summary>
        public CkDateTime GetDt()
        {
            if (HasDate)
                return Succeed(new CkDateTime(_message.Date));
            return Fail<CkDateTime>(nameof(GetDt), "the mail has no Date header", null);
        }

        private bool HasDate => _message.Headers.Contains(HeaderId.Date) && _message.Date != DateTimeOffset.MinValue;
        #endregion

        #region Bodies
        /// <summary>The plain-text body, or the HTML body where there is no plain one. Setting it sets the
        /// plain-text body.</summary>
        public string Body
        {
            get => _textBody ?? _htmlBody ?? "";
            set => _textBody = value;
        }

        public void SetHtmlBody(string html) => _htmlBody = html;

        public string GetHtmlBody() => _htmlBody ?? "";

        public bool HasPlainTextBody() => _textBody != null;

        public string GetPlainTextBody() => _textBody ?? "";
        #endregion

        #region Attachments
        /// <summary>Attaches the file's content as it is now; returns its content type, null on failure.</summary>
        public string AddFileAttachment(string path)
        {
            try
            {
                var part = new MimePart(MimeTypes.GetMimeType(path))
                {
                    Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = Path.GetFileName(path)
                };
                _attachments.Add(part);
                return Succeed(part.ContentType.MimeType);
            }
            catch (Exception ex)
            {
                return Fail<string>(nameof(AddFileAttachment), ex.Message, null);
            }
        }

        public int NumAttachments => _attachments.Count;

        /// <summary>The attachment's file name; "attachment" and its number when the mail names none.</summary>
        public string GetAttachmentFilename(int index)
        {
            MimeEntity attachment = _attachments[index];
            string name = (attachment as MimePart)?.FileName ?? attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name;
            return string.IsNullOrWhiteSpace(name) ? "attachment" + (index + 1) : name;
        }

        /// <summary>The attachment's decoded content; an attached mail as its MIME text.</summary>
        public byte[] GetAttachmentData(int index)
        {
            using (var data = new MemoryStream())
            {
                MimeEntity attachment = _attachments[index];
                if (attachment is MimePart part)
                    part.Content?.DecodeTo(data);
                else if (attachment is MessagePart message)
                    message.Message.WriteTo(data);
                return data.ToArray();
            }
        }

        /// <summary>Writes the attachment under its file name into the folder, which is made if missing.</summary>
        public bool SaveAttachedFile(int index, string dirPath)
        {
            try
            {
                Directory.CreateDirectory(dirPath);
                File.WriteAllBytes(Path.Combine(dirPath, Path.GetFileName(GetAttachmentFilename(index))), GetAttachmentData(index));
                return Succeed(true);
            }
            catch (Exception ex)
            {
                return Fail(nameof(SaveAttachedFile), ex.Message, false);
            }
        }
        #endregion

        private T Succeed<T>(T result)
        {
            LastMethodSuccess = true;
            LastErrorText = "";
            return result;
        }

        private T Fail<T>(string method, string error, T result)
        {
            LastMethodSuccess = false;
            LastErrorText = method + ": " + error;
            return result;
        }
    }

    /// <summary>A point in time, as an e-mail's date gives it.</summary>
    public class CkDateTime
    {
        private readonly DateTimeOffset _value;

        internal CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        /// <summary>The time in this machine's zone when bLocal, else in UTC.</summary>
        public DateTime GetAsDateTime(bool bLocal) => bLocal ? _value.LocalDateTime : _value.UtcDateTime;
    }
}
