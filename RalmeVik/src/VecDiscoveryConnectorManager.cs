/*
 * Connector for agent discovery data, exported into the VAM subfolder and scheduled by the
 * EXT_VecDiscovery record; Import runs five import rules in the listed order.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    internal class VecDiscoveryConnectorManager : BaseExtConnectorManager
    {
        /// <summary>
        /// The initializer runs before the base constructor, which needs this value for the
        /// exporter path.
        /// </summary>
        protected override string DATA_EXPORT_FOLDER
        {
            get;
        } = "VAM";
        public VecDiscoveryConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.EXT_VecDiscovery) { }

        public override void Import()
        {
            try
            {
                // Five rules with four-second pauses add 20 seconds of waiting per run.
                int sleepTime = 4000;
                ImportManagerTool mgrTool = new ImportManagerTool();

                mgrTool.Import(ImportManagerTool.ImportRuleID.VecAgent_Assets_AI);
                System.Threading.Thread.Sleep(sleepTime);

                mgrTool.Import(ImportManagerTool.ImportRuleID.VecAgent_Software_AI);
                System.Threading.Thread.Sleep(sleepTime);

                mgrTool.Import(ImportManagerTool.ImportRuleID.VecAgent_InstalledSoftware);
                System.Threading.Thread.Sleep(sleepTime);

                mgrTool.Import(ImportManagerTool.ImportRuleID.VecAgent_Assets_AssetInstances);
                System.Threading.Thread.Sleep(sleepTime);

                mgrTool.Import(ImportManagerTool.ImportRuleID.VecAgent_InstalledSoftware_VecIDs);
                System.Threading.Thread.Sleep(sleepTime);
            }
            catch (Exception ex)
            {
                // An exception ends the run at that rule; the later rules wait for the next call.
                MqEventLog.LogError(ex);
            }
        }
    }
}
