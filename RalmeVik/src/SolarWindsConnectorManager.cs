/*
 * Connector for SolarWinds data, exported into the Solarwinds subfolder and scheduled by the
 * EXT_Solarwinds record; Import runs the asset rule, then the software rule.
 */
using System;
using MqCenCore;
using MqUtilsNET;

namespace RalmeVik
{
    internal class SolarWindsConnectorManager : BaseExtConnectorManager
    {
        protected override string DATA_EXPORT_FOLDER
        {
            get;
        } = "Solarwinds";
        public SolarWindsConnectorManager(MqCensusSessionCore session) : base(session, ConfigurationItem.RecordIDs.EXT_Solarwinds) { }

        public override void Import()
        {
            try
            {
                // A four-second pause after each of the two rules adds eight seconds per run.
                int sleepTime = 4000;
                ImportManagerTool mgrTool = new ImportManagerTool();
                mgrTool.Import(ImportManagerTool.ImportRuleID.SolarWinds_Assets_AI);
                System.Threading.Thread.Sleep(sleepTime);

                mgrTool.Import(ImportManagerTool.ImportRuleID.SolarWinds_Software_AI);
                System.Threading.Thread.Sleep(sleepTime);
            }
            catch (Exception ex)
            {
                // If the asset rule throws, the software rule is skipped.
                MqEventLog.LogError(ex);
            }
        }
    }
}
