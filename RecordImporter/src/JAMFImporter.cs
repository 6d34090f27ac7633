/*
 * Runs JAMF Pro asset imports for a session. The constructor loads the hardware asset management
 * project and sets IsEnabled when at least one enabled JAMF_Pro asset import rule exists. SyncAll
 * loads the rules, keeps only those due to run unless forced, and updates each rule's visible
 * fields. For each enabled rule it builds a JAMFAssetImporter, whose entity list is dispatched to
 * computer or device imports. PrepareURL is a static helper that normalizes a server address.
 */
using static RecordImporter.JAMFProvider;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using static MqUtilsNET.MqEventLog;

using JamfServices = RecordImporter.JAMFProvider.Services;

namespace RecordImporter
{
    public class JAMFImporter
    {
        private readonly MqCensusSessionCore _session;
        private readonly VNProject _assetProject;

        #region Constants
        public const int MAX_RESULTS_PER_QUERY_PAGE = 10000;
        /// <summary>
        /// Evaluates to 7,200,000.
        /// </summary>
        public const int MAX_WAITING = 60000 * 120;
        #endregion
        public JAMFImporter(MqCensusSessionCore session)
        {
            _session = session;
            _assetProject = _session.Projects.Get(VNProject.ProjTemplate.HardwareAssetManagement);
            // Only enabled rules count here, whereas SyncAll loads all rules and checks Enabled
            // rule by rule.
            IsEnabled = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.JAMF_Pro, session).Count > 0;
        }

        public bool IsEnabled { get; set; }

        #region "Public Methods"

        public bool SyncAll(bool force = false)
        {
            bool bRet = false;
            try
            {
                MqEventLog.LogInformation("Started");
                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Assets, ImportRule.SourceSystemType.JAMF_Pro, _session);
                if (!force)
                {
                    // Without force, only rules whose IsTimeToRun returns true are kept; with
                    // force, every loaded rule runs regardless of its schedule.
                    rules = rules.Where((r) => (r.IsTimeToRun() == true)).ToList();
                }

                if (rules.Count > 0 && rules != null)
                {

                    MqEventLog.LogInformation("JAMFImporter.Sync. Will import " + rules.Count + " rules from JAMF");

                    foreach (ImportRule rule in rules)
                    {
                        // Exclude and SecretKey are added to the rule's visible fields and written
                        // back for every loaded rule, disabled ones included, before the Enabled
                        // check.
                        MultiChoiceValues visibles = rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.VisibleFields);

                        visibles.Add(ConfigurationItem.DtsFields.Exclude.Name);
                        visibles.Add(ConfigurationItem.DtsFields.SecretKey.Name);

                        rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.VisibleFields, visibles.GetValue());
                        

                        if (rule.Enabled)
                        {

                            if (force == true)
                            {
                                // A forced run overwrites the rule's entity selection so that both
                                // entity kinds are synchronized.
                                rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.EntitiesToSynchronize, "Desktop;Mobile Phone");
                            }
                            RunEntitiesforeachRule(rule);
                        }
                    } 
                }
                else
                {
                    // Reached when no rule is loaded or, without force, when none is due to run.
                    MqEventLog.LogError("there are no import rules to execute", MqEventLog.EventLogLevel.Error);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError("JAMFIMporterSyncAll: " + exc, MqEventLog.EventLogLevel.Error);
            }
            return bRet;
        }
        
        public static string PrepareURL(string input)
        {
            try
            {
                if (!input.StartsWith("https://"))
                {
                    input = "https://" + input;
                }

                if (!input.EndsWith("/"))
                {
                    input = input + "/";
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc); 

            }
            return input;
        }
        #endregion


        #region "Private Methods"
        /// <summary>
        /// Run JAMF import rules foreach especific rule
        /// </summary>

        void RunEntitiesforeachRule(ImportRule rule)
        {

            JAMFAssetImporter assetImporter = new JAMFAssetImporter(_assetProject, rule);
            if (assetImporter.Entities != null)
            {
                // Entities holds integer codes, and each one is handed to RunEntity in order.
                foreach (int entitie in assetImporter.Entities)
                {
                    RunEntity(assetImporter, entitie);
                }
            }           
        }

        void RunEntity(JAMFAssetImporter assetImporter, int entitie)
        {
            // Codes other than Computers and Devices match no case and are ignored.
            switch (entitie)
            {
                case (int)ImportRule.ImportEntityAssetTypes.Computers:
                    assetImporter.ImportComputers();
                    break;
                case (int)ImportRule.ImportEntityAssetTypes.Devices:
                    assetImporter.ImportDevices();
                    break;
            }
        }
        #endregion    
    }
}
