using System.Collections.Generic;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;

namespace RalmeVik
{
    /// <summary>
    /// Runs the connectors' import rules (configuration items of the configurations project) by
    /// their record ID, each on a trusted session of its own opened from the service logon info
    /// file: a rule imports the files that its connector's exporter leaves in the rule's folder of
    /// external imports, as the Excel/CSV importer does, when the rule is due.
    /// </summary>
    internal class ImportManagerTool
    {
        /// <summary>
        /// The record IDs of the connectors' import rules.
        /// </summary>
        public enum ImportRuleID
        {
            SCCM_Assets_AI = 12,
            SCCM_AssetType_Cost = 13,
            SCCM_Assets_Cost = 14,
            SCCM_Software_AI = 15,
            SCCM_InstalledSoftware = 16,
            SCCM_Assets_AssetInstances = 17,
            SCCM_Assets_Maintenance = 18,
            SolarWinds_Assets_AI = 19,
            SolarWinds_Software_AI = 20,
            VecAgent_Assets_AI = 21,
            VecAgent_Software_AI = 22,
            VecAgent_InstalledSoftware = 23,
            VecAgent_Assets_AssetInstances = 24,
            VecAgent_InstalledSoftware_VecIDs = 25
        }

        public void Import(ImportRuleID ruleID)
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile openInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (session.OpenTrustedSession(openInfo.User, openInfo.CenSessionFile, LogonInfo.TRUSTED_CODE))
            {
                ImportRule rule = ImportRuleCollection.Get((int)ruleID, session);
                if (rule == null)
                {
                    MqEventLog.LogWarning("ImportManagerTool: there is no import rule " + (int)ruleID + " (" + ruleID + ").");
                }
                else
                {
                    ExcelImporter importer = new ExcelImporter(session) { Rules = new List<ImportRule> { rule } };
                    if (rule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.EntityType) == (int)ImportRule.ImportEntityType.Users)
                    {
                        importer.ImportUsers();
                    }
                    else
                    {
                        importer.ImportAssets().Wait();
                    }
                }
            }
            session.CloseSession();
        }
    }
}
