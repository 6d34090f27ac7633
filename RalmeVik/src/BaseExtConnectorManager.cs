/*
 * Runs one external connector's cycle, tied to a scheduled-task record in the Connectors project.
 * ExecuteImportTasks builds a subclass from the session. While the record is enabled, it runs the
 * exporter from the subclass folder if the local connector is chosen and due, then runs the
 * subclass Import. Errors in each step are logged, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    internal abstract class BaseExtConnectorManager
    {
        /// <summary>
        /// The base constructor reads this, so subclasses set it with a property initializer, which
        /// runs before the base constructor.
        /// </summary>
        protected abstract string DATA_EXPORT_FOLDER { get;}

        protected ScheduledTask _importRec;
        protected MqCensusSessionCore _session;

        public BaseExtConnectorManager(MqCensusSessionCore session, ConfigurationItem.RecordIDs configItemID)
        {
            _session = session;
            _importRec = new ScheduledTask(_session.Projects.Get(VNProject.ProjTemplate.Connectors), configItemID);
            _importRec.SetEnabledFromInterval();

            MqEventLog.LogInformation("BaseExtConnectorManager.BaseExtConnectorManager Connector initializing:" + configItemID, MqEventLog.EventLogLevel.FollowVerboseLevel);
            ExtConnectorSetup setup = new ExtConnectorSetup();
            setup.Setup(Path.Combine(VIZORInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER));
        }

        public bool Enabled 
        {
            get
            {
                return _importRec.Enabled == YesNo.Values.Yes;
            }
        }

        /// <summary>
        /// T needs a constructor that takes only the session. Import runs on every call while the
        /// record is enabled, even when nothing was exported.
        /// </summary>
        public static void ExecuteImportTasks<T>(MqCensusSessionCore session) where T:BaseExtConnectorManager
        {
            try
            {
                if (session != null)
                {
                    T connector = Activator.CreateInstance(typeof(T), new object[] { session }) as T;
                    if (connector.Enabled)
                    {
                        connector.GetDataFromSource();
                        connector.Import();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public abstract void Import();

        protected void GetDataFromSource()
        {
            try
            {
                // Exporting needs UseLocalConnector equal to 1 and a due schedule. FinishRun
                // follows only a successful launch, so a failed launch is retried on a later call.
                if (_importRec != null && _importRec.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.UseLocalConnector) == 1)
                {
                    MqEventLog.LogInformation("BaseExtConnectorManager.GetDataFromSource. Using local connector to retrieve data from external source.", MqEventLog.EventLogLevel.MinimumVerbose);
                    if (_importRec.IsTimeToRun())
                    {
                        if (ExportDataFromSource())
                        {
                            _importRec.FinishRun();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        protected bool ExportDataFromSource()
        {
            try
            {
                // For SCCM this becomes DataExportFolder\SCCM\VNExtConnector.exe.
                string exePath = Path.Combine(VIZORInstallationPaths.DataExportFolder(), DATA_EXPORT_FOLDER, ExtConnector.EXPORTER_EXE);

                VNProcess process = new VNProcess();
                process.RunCommand(exePath, "", false, true);
                // True once RunCommand returns without throwing; an exception gives false, which
                // leaves the schedule unfinished.
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
