/*
 * Builds and opens a Chilkat SMTP connection from SMTP settings, and closes it again.
 * CreateMailManager first makes sure Chilkat is unlocked, then copies host, port, TLS/SSL and
 * credentials onto a new MailMan, choosing OAuth2 when a token is present and password login
 * otherwise. A missing host, a missing required token, an unlock failure or an exception makes it
 * return null with keepSending false; otherwise the connection is opened before the MailMan is
 * returned. Close takes that MailMan and reports whether the connection was closed.
 */
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System;
using Chilkat;

namespace MqMailCheck
{
    public class ChilkatService
    {
        /// <summary>
        /// Connect timeout applied to every MailMan before any host-specific override.
        /// </summary>
        const int SECONDSTOTIMEOUT = 10;
        public const string IONOS = "ionos";

        /// <summary>
        /// Creates the Chilkat MailMan and sets the SMTP values. 
        /// </summary>
        /// <param name="settings">A set of SMTP details retrieved from the file or database.</param>
        /// <param name="keepSending">Returns a boolean indicating whether sending should continue.</param>
        /// <returns>Chilkat MailMan if successful. Null if problem setting the properties.</returns>
        public MailMan CreateMailManager(SMTPSettings settings, out bool keepSending)
        {
            // When unlocking fails, no settings are applied and the method falls through to return
            // null.
            keepSending = UnlockChilkat();
            MailMan mailManager = new MailMan();
            if (keepSending)
            {
                MqEventLog.LogInformationDebug(string.Format("Creating MailMan with Host: {0}, Port: {1}, ", settings.Host, settings.Port) +
                                               string.Format("TLS: {0}, SSL: {1}, Username: {2}", settings.EnableTLS, settings.EnableSSL, settings.Username));
                try
                {
                    // A null or empty host stops sending; the MailMan is dropped and no connection
                    // is tried.
                    if (string.IsNullOrEmpty(settings.Host))
                    {
                        keepSending = false;
                        mailManager = null;
                    }
                    else
                    {
                        mailManager.ConnectTimeout = SECONDSTOTIMEOUT;
                        mailManager.SmtpHost = settings.Host;
                        mailManager.SmtpUsername = settings.Username;
                        mailManager.SmtpPort = settings.Port;
                        mailManager.StartTLS = settings.EnableTLS;
                        mailManager.SmtpSsl = settings.EnableSSL;

                        // IONOS (ex. 1& 1) has issues with TLS and need some special settings to send... 
                        if (settings.Host.Contains(IONOS) && settings.Username.Contains("notifications"))
                        {
                            mailManager.SmtpPort = 465;
                            mailManager.StartTLS = false;
                            mailManager.SmtpSsl = true;
                            mailManager.ConnectTimeout = 10000;
                            mailManager.VerboseLogging = true;
                        }

                        // A token takes precedence: the password is never set on this path, so
                        // login uses the access token only.
                        if (!string.IsNullOrEmpty(settings.Oauth2))
                        {
                            mailManager.OAuth2AccessToken = settings.Oauth2; // == CHILKAT == //
                            MqEventLog.LogInformationDebug($"Using OAuth2 for mail: {mailManager.SmtpUsername}");

                            //Logging the token masked
                            string maskedToken = Oauth2.MaskToken(settings.Oauth2);
                            MqEventLog.LogInformationDebug($"OAuth2 token used: {maskedToken}");
                        }
                        else
                        {
                            // Oauth2 is always empty in this branch, so this logs Basic Auth.
                            MqEventLog.LogInformationDebug("Auth Method Decision: " +
                                string.Format("{0}",
                                    string.IsNullOrEmpty(settings.Oauth2) ? "Basic Auth" : "OAuth2"));

                            // are we using oauth2 for Gmail or Microsoft accounts?
                            if (settings.NeedsOAuth)
                            {
                                // An account that requires OAuth but has no token is refused here,
                                // with no fallback to the password.
                                MqEventLog.LogInformationDebug("Invalid token for Gmail or Microsoft account");
                                keepSending = false;
                                // Go no further
                                mailManager = null;
                            }
                            else
                            {
                                mailManager.SmtpPassword = settings.Password;
                                MqEventLog.LogInformationDebug($"Using basic auth for mail: {mailManager.SmtpUsername}");
                            }
                        }
                    }                    
                }
                catch (Exception ex)
                {                  
                    MqEventLog.LogError(string.Format("Mailman creation failed: {0}, ", ex.Message) +
                                       string.Format("Inner: {0}, Stack: {1}", ex.InnerException?.Message, ex.StackTrace),
                                       MqEventLog.EventLogLevel.Critical);
                    // The catch leaves mailManager set; the null-or-keepSending check below is
                    // what discards it.
                    keepSending = false;
                }
            }

            if (mailManager != null && keepSending)
            {
                MqEventLog.LogInformationDebug(string.Format("MailMan Configured: Host={0}, Port={1}, ", mailManager.SmtpHost, mailManager.SmtpPort) +
                                               string.Format("TLS={0}, SSL={1}, Username={2}", mailManager.StartTLS, mailManager.SmtpSsl, mailManager.SmtpUsername));

                // The outcome of opening is reported only through the status message logged next;
                // the MailMan is returned either way.
                mailManager.OpenSmtpConnection();
                MqEventLog.LogInformationDebug(string.Format("Mailman Status:{0}", mailManager.LastSmtpStatusMsg));
            }
            else
            {
                mailManager = null;
            }

            return mailManager;
        }

        /// <summary> Attempts to unlocks Chilkat if it is not unlocked yet and report if it was successful. </summary>
        private bool UnlockChilkat()
		{
		    bool unlocked = false;
            if (MqChilkat.UnlockifNecessary())
            {                
                unlocked = true;
            }

            return unlocked;
        }
     
        /// <summary> closes the mailbox connection </summary>
        public bool Close(MailMan mailMan)
        {
            bool success = false;
            try
            {
                // A null mailMan or a throwing close is logged as critical and reported as false.
                success = mailMan.CloseSmtpConnection();
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError("Mailman exception " + generalEx + " stack:" + generalEx.StackTrace, MqEventLog.EventLogLevel.Critical);
            }
            return success;
        }
    }  
}
