/*
 * Turns an MqBaseMail into a Chilkat.Email ready to send. CreateMail fills the sender, To, CC,
 * subject, cleaned body, attachments, BCC, reply-to and receipt flag in that order, with one
 * private helper for most fields. Semicolon-separated address lists are split and parsed into
 * display name and address. To entries that are not plain addresses are first resolved through the
 * session's user accounts, and any entry still invalid, or a demo address, is dropped. Each helper
 * catches and logs its own exceptions, so one bad field does not stop the others, and CreateMail
 * returns the Email even when a step fails.
 */
using Chilkat;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using VNMSOffice;

namespace MqMailCheck
{
    internal class ChilkatMailBuilder
    {
        /// <summary>
        /// Its user accounts resolve To entries given as user IDs or user names.
        /// </summary>
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Supplies the fallback sender: Username when it contains '@', otherwise Sender.
        /// </summary>
        private readonly SMTPSettings _settings;

        public ChilkatMailBuilder(MqCensusSessionCore session, SMTPSettings settings)
        {
            _session = session;
            _settings = settings;

            // Null arguments are only logged, not thrown; later uses of them fail inside the
            // helpers' try blocks and are logged there.
            if (_session == null || _settings == null)
            {
                MqEventLog.LogError("ChilkatMailBuilder was created with errors");
            }
        }

        public VNProject Project { get; internal set; }

        /// <summary>
        /// Returns an empty Email when mail is null. An exception in the subject, body, reply-to or
        /// receipt assignments jumps to the catch, so the fields after it stay unset while the
        /// partly built message is still returned.
        /// </summary>
        internal Chilkat.Email CreateMail(MqBaseMail mail)
        {
            var NewEmail = new Chilkat.Email();

            try
            {

                if (mail != null)
                {
                    MqEventLog.LogInformationDebug($"[CreateMail] Preparing email ID: {mail.ID}");

                    // From
                    SetFrom(NewEmail, mail);
                    MqEventLog.LogInformationDebug($"[CreateMail] From: {NewEmail.From}");

                    // To (recipients)
                    SetRecipients(NewEmail, mail);
                    MqEventLog.LogInformationDebug($"[CreateMail] To: {mail.Recipients}");

                    // CC
                    SetCC(NewEmail, mail);
                    MqEventLog.LogInformationDebug($"[CreateMail] CC: {mail.CC}");

                    // Subject
                    NewEmail.Subject = mail.Subject;
                    MqEventLog.LogInformationDebug($"[CreateMail] Subject: {mail.Subject}");

                    // The body is cleaned the same way for HTML and plain text; HTMLBody only
                    // decides which property receives it.
                    string cleanBody = CleanBody(mail.BodyText);

                    if (mail.HTMLBody)
                    {
                        NewEmail.SetHtmlBody(cleanBody);
                        MqEventLog.LogInformationDebug("[CreateMail] HTML Body set.");
                    }
                    else
                    {
                        NewEmail.Body = cleanBody;
                        MqEventLog.LogInformationDebug("[CreateMail] Plain Text Body set.");
                    }

                    // Attachments
                    SetAttachments(NewEmail, mail);
                    MqEventLog.LogInformationDebug($"[CreateMail] Attachments: {mail.Attachments}");

                    // BCC
                    SetBCC(NewEmail, mail);
                    MqEventLog.LogInformationDebug($"[CreateMail] BCC: {mail.BCC}");

                    NewEmail.ReplyTo = mail.ReplyTo;
                    MqEventLog.LogInformationDebug($"[CreateMail] ReplyTo: {mail.ReplyTo}");

                    NewEmail.ReturnReceipt = mail.RequireReceipt;
                    MqEventLog.LogInformationDebug($"[CreateMail] ReturnReceipt: {mail.RequireReceipt}");

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.DEBUG);
            }

            return NewEmail;
        }

        /// <summary>
        /// Each ';'-separated part is parsed and added as is; unlike To entries, CC parts are
        /// neither resolved through user accounts nor validated.
        /// </summary>
        private void SetCC(Chilkat.Email NewEmail, MqBaseMail mail)
        {
            try
            {
                if (!string.IsNullOrEmpty(mail.CC))
                {
                    foreach (string p in mail.CC.Split(';'))
                    {
                        string address = string.Empty;
                        string display = string.Empty;

                        MqUtilsNET.Email.Parse(p, ref display, ref address);

                        NewEmail.AddCC(display, address);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Empty segments are skipped, so 'a.pdf;;b.pdf;' attaches two files, each passed to
        /// Chilkat as a file path.
        /// </summary>
        private void SetAttachments(Chilkat.Email newEmail, MqBaseMail mail)
        {
            try
            {
                List<string> attachmentList = mail.Attachments.Split(';').ToList();
                if (attachmentList.Count > 0)
                {
                    foreach (string att in attachmentList)
                    {
                        if (!string.IsNullOrEmpty(att))
                        {
                            newEmail.AddFileAttachment(att);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.DEBUG);
            }
        }


        /// <summary>
        /// Steps run in order so that decoded characters are also normalised: '&amp;nbsp;' becomes
        /// U+00A0 and then a plain space, and 'Tom&amp;#39;s' becomes 'Tom's'. The regex class is
        /// \p{C} minus CR, LF, tab and surrogates, so control, format and unassigned code points go
        /// while line breaks and emoji surrogate pairs survive. If a step throws, the text as
        /// processed so far is returned.
        /// </summary>
        private string CleanBody(string input)
        {
            string cleaned = input;
            try
            {
                // Decode HTML entities (&amp; → &, &#39; → ', etc.)
                cleaned = System.Net.WebUtility.HtmlDecode(cleaned);

                // Replace non-breaking space (U+00A0)
                cleaned = cleaned.Replace('\u00A0', ' ');

                // Remove weird/unprintable control characters, except common whitespace
                cleaned = Regex.Replace(cleaned, @"[\p{C}-[\r\n\t\p{Cs}]]", "");

                // Normalize some curly quotes and dashes that break XML
                cleaned = cleaned
                      .Replace('‘', '\'')
                      .Replace('’', '\'')
                      .Replace('“', '"')
                      .Replace('”', '"')
                      .Replace('–', '-')
                      .Replace('—', '-')
                      .Replace('•', '*');

                // Runs last so spaces produced from non-breaking spaces at either end are removed
                // too.
                cleaned = cleaned.Trim();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return cleaned;
        }

        /// <summary>
        /// Keeps mail.From unless it is empty or a demo address. In that case a Username containing
        /// '@' becomes the sender; for example, a Username with no '@' leaves Sender as the sender.
        /// </summary>
        private void SetFrom(Chilkat.Email newEmail, MqBaseMail mail)
        {
            try
            {
                newEmail.From = mail.From;
                if (string.IsNullOrEmpty(newEmail.From) || MqUtilsNET.Email.IsDemoEmail(mail.From))
                {
                    if (_settings.Username.Contains("@")) // is an email address
                    {
                        newEmail.From = _settings.Username;
                    }
                    else
                    {
                        newEmail.From = _settings.Sender;
                    }
                }

                MqEventLog.LogInformationDebug($"Set the from to:{newEmail.From}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Parses each ';'-separated part and adds it as a BCC, without resolution or validation.
        /// </summary>
        private void SetBCC(Chilkat.Email newEmail, MqBaseMail mail)
        {
            string address = "";
            string display = "";

            try
            {
                if (!string.IsNullOrEmpty(mail.BCC))
                {
                    foreach (string p in mail.BCC.Split(';'))
                    {
                        MqUtilsNET.Email.Parse(p, ref display, ref address);

                        newEmail.AddBcc(display, address);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// Only resolved addresses that pass the address-text check and are not demo addresses are
        /// added; other entries are dropped with just the debug line logged.
        /// </summary>
        private void SetRecipients(Chilkat.Email newEmail, MqBaseMail mail)
        {
            try
            {
                if (!string.IsNullOrEmpty(mail.Recipients))
                {
                    foreach (string p in mail.Recipients.Split(';'))
                    {
                        string display;
                        string email = ResolveToValidEmailAddress(p, mail, out display);
                        MqEventLog.LogInformationDebug($"Recipient {p} resolved to: {email}, display: {display}");
                        if (MqUtilsNET.Email.IsValidEmailAddressText(email) && !MqUtilsNET.Email.IsDemoEmail(email))
                        {
                            newEmail.AddTo(display, email);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Mailman exception " + ex + " stack:" + ex.StackTrace, MqEventLog.EventLogLevel.DEBUG);
            }
        }

        /// <summary>
        /// If the parsed address is not valid text, it is tried as a nonzero numeric user ID, then
        /// as a user name of any security type, each resolved against the mail's linked record. A
        /// valid result is parsed again, replacing both displayName and the returned address.
        /// Otherwise the parsed address comes back unchanged and the caller rejects it. For
        /// example, '42' resolves to user 42's address and display name.
        /// </summary>
        private string ResolveToValidEmailAddress(string email, MqBaseMail mailContext, out string displayName)
        {
            displayName = "";

            string address = default;

            MqUtilsNET.Email.Parse(email, ref displayName, ref address);

            email = address;

            try
            {
                if (!MqUtilsNET.Email.IsValidEmailAddressText(email))
                {
                    string resolvedAddress = "";
                    int resolvedUserID = MqCenUtils.IfNullL(email);
                    if (resolvedUserID != 0)
                    {
                        resolvedAddress = _session.UserAccounts.ResolveEmailAddressFromUserIDOrMacro(resolvedUserID, mailContext.LinkedDtsRecord);
                    }
                    // Also reached when the ID lookup gave an invalid address, so the name lookup
                    // still runs.
                    if (!MqUtilsNET.Email.IsValidEmailAddressText(resolvedAddress))
                    {
                        var userRecord = _session.UserAccounts.FirstWithName(email, UserAccount.SecurityType.AnyUser);
                        if (userRecord != null)
                        {
                            resolvedAddress = _session.UserAccounts.ResolveEmailAddressFromUserOrMacro(userRecord, mailContext.LinkedDtsRecord);
                        }
                    }
                    if (MqUtilsNET.Email.IsValidEmailAddressText(resolvedAddress))
                    {
                        MqUtilsNET.Email.Parse(resolvedAddress, ref displayName, ref email);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return email;
        }
    }
}
