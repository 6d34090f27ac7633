using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;

namespace MqRulesNET
{
    /// <summary>
    /// The recipients the SMTP server rejected during a sending pass: later mails to them are not sent
    /// to them again in that pass.
    /// </summary>
    public class WrongRecipients
    {
        private readonly HashSet<string> _rejected = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private static IEnumerable<string> Split(string recipients)
        {
            return (recipients ?? "").Split(';').Select(r => r.Trim()).Where(r => r != "");
        }

        /// <summary>
        /// False when the mail has rejected recipients, which recipientsToRemove gives.
        /// </summary>
        public bool ValidateAndCleanRecipients(MqBaseMail mail, out List<string> recipientsToRemove)
        {
            recipientsToRemove = Split(mail.Recipients).Where(_rejected.Contains).ToList();
            return recipientsToRemove.Count == 0;
        }

        public void AddWrongMailRecipient(MqBaseMail mail)
        {
            _rejected.UnionWith(Split(mail.Recipients));
        }

        /// <summary>
        /// Takes the rejected recipients out of the mail; the queue keeps the others when it counts the
        /// failed try.
        /// </summary>
        public void AfterFoundInvalidRecipients(MqBaseMail mail, OutgoingMailQueue queue, List<string> recipientsToRemove)
        {
            mail.Recipients = string.Join(";", Split(mail.Recipients).Where(r => !recipientsToRemove.Contains(r)));
            MqEventLog.LogWarning("Mail " + mail.ID + " of project " + queue._project.Name + ": left out the rejected recipients " + string.Join(";", recipientsToRemove));
        }
    }
}
