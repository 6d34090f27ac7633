using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MqRulesNET;
using MqUtilsNET;

namespace VNMSOffice
{
    /// <summary>
    /// Reads a mailbox through MAPI, for the mail integrations on port 7830: the unread mails of its
    /// inbox, through Outlook's object model (Outlook.Application, created late-bound by its ProgID),
    /// which only a Windows host with Outlook has.
    /// </summary>
    public class MAPIClient
    {
        private const int OL_FOLDER_INBOX = 6;
        private const int OL_MAIL = 43;
        private const int OL_TO = 1;
        private const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        private readonly MqMailIntegration _integration;
        private readonly MailIntegrationParameters _integrParams;

        public MAPIClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
        }

        /// <summary>
        /// The unread mails of the inbox of the mailbox's address, at most the bundle size, each marked
        /// read (not in Debug mode) and its attached files saved in the project's DataFilesTempLocation.
        /// None, with the reason logged, where Outlook can't be created; a mail that can't be read is
        /// logged and left unread.
        /// </summary>
        public List<MqEMail> ProcessIncomingEmails()
        {
            List<MqEMail> mails = new List<MqEMail>();
            try
            {
                Type outlook = Type.GetTypeFromProgID("Outlook.Application");
                if (outlook == null)
                {
                    MqEventLog.LogWarning("The mailbox " + _integration.EMailAddress + " is read through MAPI, but no COM class Outlook.Application is registered on this host; it is not read.");
                    return mails;
                }
                dynamic mapi = ((dynamic)Activator.CreateInstance(outlook)).GetNamespace("MAPI");
                dynamic owner = mapi.CreateRecipient(_integration.EMailAddress);
                owner.Resolve();
                IEnumerable unread = mapi.GetSharedDefaultFolder(owner, OL_FOLDER_INBOX).Items.Restrict("[UnRead] = True");
                // Taken out of the restricted items first: an item marked read leaves them.
                foreach (dynamic item in unread.Cast<dynamic>().Where(i => i.Class == OL_MAIL).Take(_integrParams.BundleSize).ToList())
                {
                    try
                    {
                        mails.Add(Read(item));
                        if (!_integrParams.Debug)
                        {
                            item.UnRead = false;
                            item.Save();
                        }
                    }
                    catch (Exception ex)
                    {
                        MqEventLog.LogError("Could not read a mail of the mailbox " + _integration.EMailAddress + " through MAPI: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Could not read the mailbox " + _integration.EMailAddress + " through MAPI (Outlook.Application): " + ex.Message);
            }
            return mails;
        }

        private MqEMail Read(dynamic item)
        {
            MqEMail mail = new MqEMail
            {
                UID = item.EntryID,
                MessageIDHeader = item.PropertyAccessor.GetProperty(PR_INTERNET_MESSAGE_ID),
                From = Address(item.Sender),
                FromName = item.SenderName,
                Recipients = Addresses(item.Recipients, OL_TO),
                Subject = item.Subject ?? "",
                Body = item.Body ?? "",
                MessageDate = ((DateTime)item.SentOn).ToUniversalTime(),
                EmailUTCDate = ((DateTime)item.ReceivedTime).ToUniversalTime()
            };
            string folder = Path.Combine(_integration.Project.DataFilesTempLocation, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (dynamic attachment in item.Attachments)
            {
                string path = Path.Combine(folder, Path.GetFileName(attachment.FileName));
                attachment.SaveAsFile(path);
                mail.Attachments.Add(path);
            }
            return mail;
        }

        /// <summary>
        /// The addresses of the recipients of the type (To or CC), separated by ';'.
        /// </summary>
        private static string Addresses(dynamic recipients, int type)
        {
            return string.Join(";", ((IEnumerable)recipients).Cast<dynamic>().Where(r => r.Type == type).Select(r => (string)Address(r.AddressEntry)));
        }

        /// <summary>
        /// The SMTP address of an Outlook address entry: an Exchange user's (type EX) is his primary SMTP address.
        /// </summary>
        private static string Address(dynamic entry)
        {
            return entry.Type == "EX" ? entry.GetExchangeUser()?.PrimarySmtpAddress ?? entry.Address : entry.Address;
        }
    }
}
