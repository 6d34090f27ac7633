using System;
using System.Net;
using System.Net.Mail;

namespace MqUtilsNET.VNMail
{
    /// <summary>
    /// Sends mail through an SMTP server with .NET's own client (System.Net.Mail): the program's sender
    /// when the setting UseDotNetSmtpMailSender is 1. Without a user name it sends without logging in.
    /// </summary>
    public class VNSmtpSender
    {
        public string Host { get; set; } = "";
        public int Port { get; set; } = 25;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string LoginDomain { get; set; } = "";
        public bool EnableSsl { get; set; }

        /// <summary>
        /// The reason the last send failed, empty after a mail was accepted.
        /// </summary>
        public string LastError { get; private set; } = "";

        /// <summary>
        /// Hands the mail to the server; false, with the reason logged and in LastError, when the server
        /// could not be reached or refused it.
        /// </summary>
        public bool Send(VNEmail email)
        {
            try
            {
                using (SmtpClient client = new SmtpClient(Host, Port) { EnableSsl = EnableSsl })
                using (MailMessage message = email.ToMailMessage())
                {
                    if (!string.IsNullOrEmpty(Username))
                    {
                        client.Credentials = new NetworkCredential(Username, Password, LoginDomain ?? "");
                    }
                    client.Send(message);
                }
                LastError = "";
                MqEventLog.LogInformation("Sent the mail \"" + email.Subject + "\" through " + Host + ":" + Port);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message + (ex.InnerException == null ? "" : " " + ex.InnerException.Message);
                MqEventLog.LogError("Could not send the mail \"" + email.Subject + "\" through " + Host + ":" + Port + ": " + LastError);
                return false;
            }
        }
    }
}
