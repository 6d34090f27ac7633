/*
 * Runs two asset imports through the Graph library: one over managed devices and one over
 * directory devices. Each method asks the connector for a first page. When it gets one, it hands
 * that page and a matching converter to an ImportProcess over the asset project and the rule.
 * Errors are logged, not thrown.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using System.Net.Http;
using RecordImporter.Enums;
using Microsoft.Graph;


namespace RecordImporter
{
    public class AzureAssetImporter
    {
        private readonly VNProject _assetProject;
        private readonly MqCensusSessionCore _session;

        public ImportRule Rule { get; set; }

        public AzureAssetImporter(ImportRule importRule)
        {
            _assetProject = importRule.Session.Projects.Get(VNProject.ProjTemplate.Assets);
            _session = importRule.Session;

            Rule = importRule;
            // Clears the logger of a separate ImportRule on the same session. Rule's own logger is
            // left as it is.
            var importSession = new ImportRule(_session);
            importSession.Logger.Clear();
            
        }
        public void ImportDevices(AzureConnector connector)
        {
            // Reset first so the Forbidden check below sees only an error recorded during this
            // run.
            connector.Exception = null;

            Rule.Logger.LogInformation("MSGraphImporter.GetIntuneDevices Started", MqEventLog.EventLogLevel.ErrorMsg);
            try
            {
                var iGraphDeviceManagedPage = connector.GetIntuneRequest();
                if (iGraphDeviceManagedPage != null)
                {
                    var assetConv = new AzureIntuneDevice(_assetProject, Rule, connector);
                    var parameters = new ImportProcessParameters()
                    {
                        LogNumber = 2,
                        FirstLogHeader = " Intune devices",
                    };  
                    var iProcess = new ImportProcess<ManagedDevice, AssetBase, IDeviceManagementManagedDevicesCollectionPage>(_assetProject, Rule, parameters);
                    // The page is passed both as data and by ref as the paging state, so after the
                    // call the variable may hold a later page.
                    iProcess.Import(iGraphDeviceManagedPage, ref iGraphDeviceManagedPage, assetConv);
                }

                // Looks for "Forbidden" in the inner exception's message of the error the
                // connector recorded, and logs it as a permissions problem.
                if (connector.Exception!= null && connector.Exception.InnerException.Message.Contains("Forbidden"))
                {
                    MqEventLog.LogError("Not Enough Permissions For intune.", MqEventLog.EventLogLevel.DebugError);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError("ImportDevices Error: " + ex, MqEventLog.EventLogLevel.ErrorMsg);
            }

        }

        /// <summary>
        /// Same flow as ImportDevices but for directory devices, with its own log header and
        /// without the permission check.
        /// </summary>
        public void ImportEntraDevices(AzureConnector connector)
        {
            try
            {
                var iGraphDevicePage = connector.GetDevicesRequest();
                if (iGraphDevicePage != null)
                {
                    var assetConv = new AzureDevice(Rule);
                    var parameters = new ImportProcessParameters()
                    {
                        LogNumber = 2,
                        FirstLogHeader = "Devices Azure: ",
                    };
                    var iProcess =
                    new ImportProcess<Device, AssetBase, IGraphServiceDevicesCollectionPage>(_assetProject, Rule, parameters);
                    iProcess.Import(iGraphDevicePage, ref iGraphDevicePage, assetConv);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.ErrorMsg);
            }

        }



    }
}
