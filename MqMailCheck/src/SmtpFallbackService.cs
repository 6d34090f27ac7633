/*
 * Switches an IONOS SMTP login to another numbered account. IonosTryNext reads the digits after
 * "notifications" in the current user name, picks a different number from 1 to 12, and creates a
 * new Chilkat mail manager on port 465 with TLS and SSL. It then announces the switch and saves
 * the login settings. Settings is created on first use and kept, so later switches overwrite the
 * same object.
 */
using Chilkat;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Text.RegularExpressions;
using static MqCenCore.ConfigurationItemManager;
using static MqCenCore.SMTPSettings;
using static MqCenCore.VZClientVNS;

namespace MqMailCheck
{
    internal class SmtpFallbackService
    {
        /// <summary>
        /// Highest account number; IonosSwitcher draws from 1 up to this value.
        /// </summary>
        private const int IONOSLASTACCOUNT = 12;
        public SMTPSettings Settings { get; private set; }
        private SystemNotification _systemNotification;
        private readonly MqCensusSessionCore _session;

        public SmtpFallbackService(MqCensusSessionCore session) { _session = session; }

        public MailMan IonosTryNext(MailMan mailman, out bool keepSending)
        {
            // Stays null unless the user name contains the notifications marker and a new manager
            // is created; SendMails treats null as a failed switch.
            var result = default(MailMan);
            string currentUsername = mailman.SmtpUsername;
            keepSending = true;

            try
            {
                if (!string.IsNullOrWhiteSpace(currentUsername))
                {
                    // Matches right after the text notifications, taking two following digits when
                    // present; e.g. notifications03 matches 03, a bare notifications matches an
                    // empty string, and a name without notifications does not match.
                    string pattern = @"(?<=notifications)(\d{2})?";
                    Match match = Regex.Match(currentUsername, pattern);

                    if (match.Success)
                    {
                        int exclude = 0;
                        if (match.Success && !string.IsNullOrEmpty(match.Value))
                        {
                            // An empty match leaves exclude at 0, which no drawn number equals.
                            exclude = int.Parse(match.Value);
                        }
                        int numberToUse = IonosSwitcher(exclude);
                        // Puts the new two-digit number at the matched spot; e.g. notifications03
                        // with 7 becomes notifications07, and a bare notifications gets 07
                        // inserted after it.
                        string newAccount = Regex.Replace(currentUsername, pattern, numberToUse.ToString("D2"));
                        if (Settings is null)
                        {
                            Settings = new SMTPSettings(_session);
                        }
                        Settings.Username = newAccount;
                        Settings.Port = 465;
                        Settings.EnableTLS = true;
                        Settings.EnableSSL = true;

                        ChilkatService chilkatService = new ChilkatService();
                        // keepSending is overwritten by the manager creation; it stays true when
                        // no manager is attempted.
                        result = chilkatService.CreateMailManager(Settings, out keepSending);
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            try
            {
                if (result is not null)
                {
                    AlertTheSwitch(currentUsername, result.SmtpUsername);
                }
                // The settings are saved even when no new manager was created.
                UpdateInformationInDB(Settings);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }

            return result;
        }

        /// <summary>
        /// Redraws until the number differs from exclude; with exclude 0 the first draw is kept.
        /// </summary>
        private int IonosSwitcher(int exclude = 0)
        {
            Random rand = new Random();
            int number;
            do
            {
                number = rand.Next(1, IONOSLASTACCOUNT + 1); // Generates a number between 1 and 12
            }
            while (number == exclude);

            return number;
        }

        private void AlertTheSwitch(string originalAccount, string newAccount)
        {
            try
            {
                if (_systemNotification is null)
                {
                    _systemNotification = new SystemNotification(_session);
                }
                MqEventLog.LogInformationDebug("IONOS Try to change from mail sender due to error ");
                _systemNotification.NotifyVector($"IONOS Mail sender switch happened in {_session.PublicURL()}",
                    $"After trying to send from {originalAccount} it got an error, so we did a 'Hop' to the " +
                    $"next random one, this time I used: {newAccount}, Computer details: <Local Computer Info>",
                    Category.Utilities,Subcategory.Notifications);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void UpdateInformationInDB(SMTPSettings settings)
        {
            try
            {
                settings.SaveToDB(Setting.Username, settings.Username);
                settings.SaveToDB(Setting.Port, 465);
                // Stores fixed values matching the port and security used for the switch rather
                // than reading them back from the settings.
                settings.SaveToDB(Setting.EnableTLC, "Yes");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
