/*
 * Connector for SCCM data. Its exporter lives in the SCCM export subfolder, its schedule comes
 * from the EXT_SCCM record, and Import runs seven import rules in the listed order.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    internal class SCCMConnectorManager: BaseExtConnectorManager
    {
        /// <summary>
        /// Set by an initializer, so the base constructor sees "SCCM" when it builds the export
        /// path.
        /// </summary>
        protected override string DATA_EXPORT_FOLDER
        {
            get;
        } = "SCCM";
        public SCCMConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.EXT_SCCM ) { }

        public override void Import()
        {
            try
            {
                // Pause in milliseconds after each rule; seven rules give at least 28 seconds of
                // waiting per run.
                int sleepTime = 4000;
                ImportManagerTool mgrTool = new ImportManagerTool();    

                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_Assets_AI);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_AssetType_Cost);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_Assets_Cost);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_Software_AI);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_InstalledSoftware);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_Assets_AssetInstances);
                System.Threading.Thread.Sleep(sleepTime);
    
                mgrTool.Import(ImportManagerTool.ImportRuleID.SCCM_Assets_Maintenance);
                System.Threading.Thread.Sleep(sleepTime);
            }
            catch (Exception ex)
            {
                // An exception from any rule skips the rules after it; it is logged, not passed to
                // the caller.
                MqEventLog.LogError(ex);
            }
        }
    }
}
