/*
 * Runs one pass of incoming-mail integration over every project reachable from a service session,
 * and offers debug entry points that run a single mailbox by hand. Start logs process memory and
 * calls ProcessMailForAllProjects. That method opens a trusted session, builds one
 * MailIntegrationParameters shared by all projects, and hands each qualifying project to
 * ProcessIntegrationsForProject. That method builds a MailboxProcessor for every enabled
 * integration that passes the mailbox filter. ParentThread is polled between projects and between
 * integrations so that a stopping service thread ends the pass early.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using System.Diagnostics;

namespace MqMailCheck
{
    public class IncomingMailMonitor
    {
        #region Fields

        /// <summary>
        /// Two minutes, set in the constructor; TimeSpan(0, 2, 0) reads as hours, minutes, seconds.
        /// </summary>
        TimeSpan serviceFrequency;

        #endregion

        #region Constructors

        public IncomingMailMonitor() : base()
        {
            this.serviceFrequency = new TimeSpan(0, 2, 0);
        }

        ~IncomingMailMonitor()
        {
        }

        #endregion

        /// <summary>
        /// Optional owner thread. When it is null, the project and integration loops never stop
        /// early; when it is set and Running turns false, they break at the next check.
        /// </summary>
        public IMqServiceThread ParentThread { get; set; }

        /// <summary>
        /// Monitors all projects mailbox for incoming email, timestamp
        /// </summary>
        public void Start()
        {
            // Every exception is logged here and not rethrown, so a failed pass does not stop the
            // calling thread.
            try
            {
                int i = 1;
                Process proc = Process.GetCurrentProcess();

                // PrivateMemorySize64 is read once before and once after the pass, so the two log
                // lines show how much memory the pass left behind.
                long pmem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + i + ":" + pmem + "," + proc.Id, EventLogLevel.Info);
                ProcessMailForAllProjects();
                pmem = proc.PrivateMemorySize64;
                MqEventLog.LogInformation("Memory-" + i + " after all projects :" + pmem + "," + proc.Id, EventLogLevel.Info);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ProcessMailForAllProjects()
        {
            try
            {
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessMailForAllProjects, Process all projects ", EventLogLevel.Info);
                MqCensusSessionCore session = new MqCensusSessionCore();
                // GetServiceLogonInfoFile locates the service logon file, and its User and
                // CenSessionFile values feed the trusted session below.
                VNLogonInfoFile lInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                // If the session cannot be opened, no project is processed, and control goes
                // straight to CloseSession and cleanup.
                if (session.OpenTrustedSession(lInfo.User, lInfo.CenSessionFile, "SERVICE_ACCOUNT_PASSWORD"))
                {

                    // Built once per pass and passed unchanged to every project, so the UseTidyDLL
                    // choice is the same for all mailboxes in this run.
                    MailIntegrationParameters integrParams = GetGlobalMailIntegParams(session);

                    foreach (VNProject proj in session.Projects)
                    {
                        if (ParentThread != null && !ParentThread.Running)
                        {
                            break;
                        }
                        // The project is opened before its feature check, so projects that fail
                        // the check are still opened.
                        session.OpenProject(proj.ID, true);
                        // Only projects with the IntegrationOutgoingEmail feature have their
                        // mailboxes read and their temporary attachment folder cleared.
                        if (proj.SupportsFeature(VNProject.ProjectFeature.IntegrationOutgoingEmail))
                        {
                            ProcessIntegrationsForProject(proj, session, integrParams);
                            DeleteTempAttachDir(proj);
                        }
                    }
                }

                session.CloseSession();

                if (session is IDisposable)
                {
                    ((IDisposable)session).Dispose();
                    session = null;
                }
                // The first collect queues finalizers, WaitForPendingFinalizers lets them run, and
                // the second collect reclaims what those finalizers released.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The outer try guards loading the integration list. The inner try per key lets one
        /// failing mailbox be logged while the remaining integrations still run.
        /// </summary>
        public void ProcessIntegrationsForProject(VNProject project, MqCensusSessionCore session, MailIntegrationParameters integrParams)
        {
            try
            {
                MqMailIntegrationCollection mailIntegrations = null;
                MqEventLog.LogInformation("IncomingMailMonitor.ProcessIntegrationsForProject, Processing project: " + project.Name, EventLogLevel.Info);
                mailIntegrations =
                    (MqMailIntegrationCollection)
                     new MqMailIntegrationManager(session, project).GetMailIntegrations();

                MqMailIntegration currentMailIntegration;
                // Keys is cast to Array so each entry can be read by index and converted to the
                // int that GetItem expects.
                Array keys = (Array)mailIntegrations.Keys;
                MqEventLog.LogInformationDebug($"now at:integration starting:Keys is {keys.Length} long");
                for (int iKey = 0; iKey < keys.Length; iKey++)
                {

                    if (ParentThread != null && !ParentThread.Running)
                    {
                        break;
                    }

                    try
                    {
                        currentMailIntegration = (MqMailIntegration)mailIntegrations.GetItem(Convert.ToInt32(keys.GetValue(iKey)));
                        // Disabled integrations are only logged. Enabled ones also have to pass
                        // the OnlyProcessMailbox filter.
                        if (currentMailIntegration.Enabled )
                        {
                            // Process all integrations or only one of them..?
                            if (string.IsNullOrEmpty(integrParams.OnlyProcessMailbox) || integrParams.OnlyProcessMailbox == currentMailIntegration.EMailAddress)
                            {
                                // An empty or null OnlyProcessMailbox means every enabled mailbox
                                // is run. Otherwise the == comparison is exact and case-sensitive,
                                // so a filter of "a@x" skips an integration stored as "A@x".
                                MailboxProcessor mailboxProcessor = new MailboxProcessor(currentMailIntegration, project, integrParams);
                                MqEventLog.LogInformation("now at:mailbox starting", EventLogLevel.Info);
                                mailboxProcessor.ProcessIncoming();
                            }
                        }
                        else MqEventLog.LogInformation("Integration for email " + currentMailIntegration.EMailAddress + " is not enabled", EventLogLevel.Info);

                    }
                    catch (Exception e)
                    {
                        MqEventLog.LogError(e);
                    }
                }
            }
            catch( Exception ex)
            {
                MqEventLog.LogError(ex);
            }

        }

        /// <summary>
        /// Removes the project's temporary data folder and everything under it after its mailboxes
        /// are done. A missing folder is skipped, and a delete error is only logged.
        /// </summary>
        private void DeleteTempAttachDir(VNProject project)
        {
            try
            {
                string attachDir = project.DataFilesTempLocation;
                if (Directory.Exists(attachDir))
                {
                    Directory.Delete(attachDir, true);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Builds the pass-wide parameters from session settings.
        /// </summary>
        private MailIntegrationParameters GetGlobalMailIntegParams(MqCensusSessionCore session)
        {
            MailIntegrationParameters integrParams = new MailIntegrationParameters();
            int bundleSize = 0;

            if (bundleSize > 0) integrParams.BundleSize = bundleSize;

            // UseTidyDLL becomes true only when the MailIntegrUseTidyDLL setting, read through
            // IfNullL, equals 1; any other value gives false.
            if (MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MailIntegrUseTidyDLL)) == 1)
                integrParams.UseTidyDLL = true;
            else
                integrParams.UseTidyDLL = false;
            return integrParams;
        }

        #region Debug-only

        /// <summary>
        /// Debug entry that looks up the one integration named by integrParams.OnlyProcessMailbox
        /// and runs a UID-range query on it. If no integration matches, nothing happens.
        /// </summary>
        public void QueryEmails(VNProject project, MailIntegrationParameters integrParams, string fromUID, string toUID)
        {
            try
            {
                MqMailIntegration mailIntegration = new MqMailIntegrationManager(project.Session, project).GetMailIntegration(integrParams.OnlyProcessMailbox);
                if (mailIntegration != null)
                {
                    MailboxProcessor mailboxProcessor = new MailboxProcessor(mailIntegration, project, integrParams);
                    mailboxProcessor.QueryEmails(fromUID, toUID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds parameters for a single-mailbox query with a bundle size of 200. Debug is
        /// assigned only when the flag is true; otherwise it keeps the parameter object's default.
        /// </summary>
        public void QueryEmails(VNProject proj, string emailAddress, string fromUID, string toUID, bool debug = true)
        {
            try
            {
                MailIntegrationParameters integrParams = new MailIntegrationParameters();

                integrParams.BundleSize = 200;
                integrParams.OnlyProcessMailbox = emailAddress;
                if (debug)
                {
                    integrParams.Debug = debug;
                }

                QueryEmails(proj, integrParams, fromUID, toUID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reads the mailbox address from the session's MailboxSetting and queries it with "0" as
        /// both UIDs and debug off. A blank setting is logged as an error instead.
        /// </summary>
        public void QueryEmails(VNProject proj)
        {
            try
            {
                string emailAddress = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.MailboxSetting);
                if (!string.IsNullOrWhiteSpace(emailAddress))
                {
                    QueryEmails(proj, emailAddress, "0", "0", false);
                }
                else
                {
                    MqEventLog.LogError(string.Format("MailboxSetting was empty in {0}", proj.Name));
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Reruns normal integration for one mailbox from dtFrom with a bundle size of 20. Debug is
        /// forced on, which makes MailboxProcessor.ProcessEmail skip marking emails as processed or
        /// failed, so a rerun leaves the stored results untouched.
        /// </summary>
        public void ProcessMailForProject(VNProject proj, string emailAddress, DateTime dtFrom)
        {
            try
            {
                MailIntegrationParameters integrParams = new MailIntegrationParameters();

                integrParams.BundleSize = 20;
                integrParams.OnlyProcessMailbox = emailAddress;
                integrParams.TimestampFirstEmailToProcess = dtFrom;
                integrParams.Debug = true;

                ProcessIntegrationsForProject(proj, proj.Session, integrParams);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        #endregion
    }

}
