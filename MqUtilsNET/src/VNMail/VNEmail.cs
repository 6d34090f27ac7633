/*
 * Collects a message's sender, recipients, subject and body, and ToMailMessage turns them into a
 * System.Net.Mail MailMessage.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace MqUtilsNET.VNMail
{
    /// <summary>
    /// A mail for VNSmtpSender: its sender, recipients, subject and plain-text body.
    /// </summary>
    public class VNEmail
    {
        private readonly List<MailAddress> _to = new List<MailAddress>();
        private MailAddress _from;

        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";

        public void AddTo(string name, string address)
        {
            // MailAddress checks the address's format, so a malformed address throws here rather
            // than at sending. A null name becomes empty.
            _to.Add(new MailAddress(address, name ?? ""));
        }

        public void SetFrom(string name, string address)
        {
            _from = new MailAddress(address, name ?? "");
        }

        public MailMessage ToMailMessage()
        {
            // Without a prior SetFrom, From stays null. Each recipient added so far is copied into
            // To.
            MailMessage message = new MailMessage { From = _from, Subject = Subject, Body = Body };
            _to.ForEach(message.To.Add);
            return message;
        }
    }
}
