/*
 * Pulls users and devices from Azure AD through Microsoft Graph into the import rules stored in
 * the session. SyncAll loads the enabled computer rules that are due, builds a fresh Connector and
 * AssetImporter for each one and hands the rule's selected entity IDs to RunSelected, which routes
 * them to ImportUsers and to the device imports. ImportUsers walks the rule's mapped groups
 * through SyncGroupUsers, which looks each group up by display name and passes it to
 * AzureGroupImporter. Connector and AssetImporter are shared instance state, so RunSelected and
 * ImportUsers only work once SyncAll, or another caller, has set them. The static helpers format
 * Graph objects, extension attributes and Azure AD authentication errors for logs and notes.
 */
using Microsoft.Graph;
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Imports records from Azure AD
    /// </summary>
    public class AzureImporter
    {
        /// <summary>
        /// Maps Azure AD error codes to the short label that CheckExceptions returns and reports;
        /// the keys are the constants of ErrorsCodes.
        /// </summary>
        static readonly Dictionary<string, string> ErrorCodes = new Dictionary<string, string>
        {
            { ErrorsCodes.EXPIREDKEYCODE, "Azure Expired Key" },
            { ErrorsCodes.AUTHFAILED, "Azure Auth Error" },
            { ErrorsCodes.INVALIDKEYCODE, "Azure Invalid Key" }
        };

        public AzureConnector Connector { get; set; }
        public AzureAssetImporter AssetImporter { get; set; }

        /// <summary>
        /// Rules loaded once in the constructor; Sync iterates them and GetImportList returns this
        /// same list instance.
        /// </summary>
        private readonly List<ImportRule> _mIntegr = null;
        private readonly MqCensusSessionCore _session = null;

        public enum Services
        {
            Azure = 0,
            Intune = 1
        }


        /// <summary>
        /// Errors codes captured form Azure Authentication Exception
        /// </summary>
        public class ErrorsCodes
        {
            public const string EXPIREDKEYCODE = "AADSTS7000222";
            public const string INVALIDKEYCODE = "AADSTS7000215";
            public const string AUTHFAILED = "AADSTS700016";
        }

        /// <summary>
        /// Stores the session, widens the ServicePointManager protocol list, which is process-wide
        /// and so affects every later connection in the process and not only Graph calls, and then
        /// loads the rules.
        /// </summary>
        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
            // Force support for TLS 1.1 and 1.2, but it can be done with a Registry subkey:
            // SCHANNEL\Protocols\TLS 1.x\Client:
            // DisabledByDefault as a DWORD = 0
            // Enabled     as a DWORD = 1
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Only computer rules for this source system are loaded here; SyncAll reloads the
            // enabled ones itself instead of using this list.
            _mIntegr = ImportRuleCollection.Load(ImportRule.ImportEntityType.COMPUTER, ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10, session);
        }



        /// <summary>
        /// Checks the given error if it contains reserved tokens like Expired Key, Authentication Failed, or Invalid Key.
        /// It reports it to the Core and let the VS3 Admins to know about this condition.
        /// </summary>
        /// <param name="e">Exception to verify.</param>
        /// <param name="session">Censuslized session</param>
        /// <returns>Error message or empty if it is not contain the reseverd tokens.</returns>
        internal static string CheckExceptions(Exception e, MqCensusSessionCore session)
        {
            // Stays empty when e is null or no code matches, which also skips the event log and
            // the report below.
            string serr = string.Empty;

            if (e != null)
            {
                var errorMessageBuilder = new StringBuilder();

                foreach (var errorCode in ErrorCodes)
                {
                    // The token search ignores case, and the loop stops at the first code found,
                    // so at most one label is appended even if the exception carries several
                    // codes.
                    if (MqException.ExceptionSearch.ContainsToken(e, errorCode.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        errorMessageBuilder.Append(errorCode.Value);
                        break;
                    }
                }

                serr = errorMessageBuilder.ToString();
            }

            // A matched code with a null session still returns the label but writes no event log
            // entry and reports nothing.
            if (!string.IsNullOrEmpty(serr) && session != null)
            {
                MqEventLog.LogError($"{serr}. Update the Key or Credentials");
                string description = $"{serr} Detected. {"<Local Computer Info>"}";
                VZClientVNS vns = new VZClientVNS();
                // Reports the condition through VZClientVNS against the session's public URL,
                // under the discovery-integrations category and API-key subcategory, once per call
                // that finds a match.
                vns.SubmitTicket(session.PublicURL(),
                    serr,
                    description,
                    VZClientVNS.Category.DISCOVERY_INTEGRATIONS,
                    VZClientVNS.Subcategory.API_KEY);
            }

            return serr;
        }

        public List<ImportRule> GetImportList()
        {
            return _mIntegr;
        }

        /// <summary>
        /// Collects extension attributes and adds them to the Notes field
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="extensions"></param>
        public static void ParseExtensionAttributes(AssetBase assetToImport, KeyValuePair<string, object> extensions)
        {

            try
            {
                // A null value yields null here, so the whole block is skipped and Notes is left
                // untouched.
                var strExtensions = extensions.Value?.ToString();

                if (!string.IsNullOrWhiteSpace(strExtensions))
                {
                    var extendedAttributes = new StringBuilder();
                    // Expects a flat JSON object of strings, e.g.
                    // {"extensionAttribute1":"Lab","extensionAttribute2":""}; the empty value is
                    // dropped below, giving the single Notes line "extensionAttribute1: Lab". Text
                    // that is not such an object throws and lands in the catch.
                    var serializedExtensions = JsonConvert.DeserializeObject<Dictionary<string, string>>(strExtensions);

                    // Check if deserialization succeeded
                    if (serializedExtensions != null)
                    {
                        foreach (var serEx in serializedExtensions)
                        {
                            if (!string.IsNullOrEmpty(serEx.Value))
                            {
                                extendedAttributes.AppendLine($"{serEx.Key}: {serEx.Value}");
                            }
                        }

                        if (extendedAttributes.Length > 0)
                        {
                            // Notes receives one value holding one line per non-empty attribute.
                            assetToImport.AdditionalData.Add(Asset.DtsFields.Notes, extendedAttributes.ToString(), "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the asset is still imported, just without
                // these notes.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CRITICAL);
            }

        }

        /// <summary>
        /// Flattens every TypeDescriptor property of assetSrc into "Name=Value;" pairs, e.g. an
        /// object with DisplayName "PC1" and a null Id gives "DisplayName=PC1;Id=;". On an
        /// exception it logs at verbose level and returns an empty string, dropping any pairs
        /// already built.
        /// </summary>
        public static string PrintGraphData(object assetSrc)
        {
            var result = "";
            try
            {
                var sb = new StringBuilder();
                foreach (PropertyDescriptor propInfo in TypeDescriptor.GetProperties(assetSrc))
                {
                    var name = "";
                    if (propInfo.Name != null)
                        name = propInfo.Name;
                    var value = propInfo.GetValue(assetSrc);

                    var serializedProp = name + "=";
                    serializedProp += value != null ? value.ToString() : "";
                    sb.Append(serializedProp);
                    sb.Append(";");
                }
                result = sb.ToString();

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.VERBOSE);
            }
            return result;
        }

        /// <summary>
        /// Appends one line per group member, prefixed with the user's Mail; members that are not
        /// User objects, or that have no mail, get an empty prefix such as ":Id=...;".
        /// </summary>
        internal static void PrintGraphData(StringBuilder data, IGroupMembersCollectionWithReferencesPage usersDep)
        {
            try
            {
                foreach (var member in usersDep)
                {
                    var mail = (member as User)?.Mail ?? string.Empty;
                    data.AppendLine($"{mail}:" + PrintGraphData(member));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Runs one user import for the rule: clear the rule's log, open the import, sync each
        /// mapped group, then update groups and finalize with 1.
        /// </summary>
        public void ImportUsers(ImportRule rule)
        {
            try
            {
                rule.InitializeImport(false);
                var logField = this._session.Projects.Get(VNProject.ProjTemplate.IMPORT_RULES).Fields.GetField(ConfigurationItem.DtsFields.Log);
                // Clears the stored log field on the rule record before this run writes new
                // entries.
                rule.DtsRecord.UpdateField(logField.ID, string.Empty, "");
                UserImportRule importer = new UserImportRule(this._session, rule);

                rule.Logger.LogInformation("Staring User Import.", MqEventLog.EventLogLevel.NORMAL);
                rule.CommitLog(1, null);
                // The secret is logged only as *** and an empty secret logs nothing after its
                // label.
                rule.Logger.LogInformation("Creating provider with: " +
                    "\nClient:" + rule.ClientID +
                    " \nSecret key:" + (string.IsNullOrEmpty(rule.SecretKey) ? "" : "***") +
                    " \n serviceURL:" + rule.ServiceURL +
                    " \n TennantID:" + rule.TenantID, MqEventLog.EventLogLevel.VERBOSE);
                GraphServiceClient graphSvcClient = null;
                // Uses the shared Connector, so it must be assigned first; if it is null this
                // throws and the outer catch ends the import before UpdateGroups and
                // FinalizeImport.
                graphSvcClient = Connector.GetGraphClient(false);
                try
                {
                    // With no mapped groups or no client every group is skipped, yet UpdateGroups
                    // and FinalizeImport still run below.
                    if (rule.MappedGroups.List == null || graphSvcClient == null)
                    {
                        MqEventLog.LogError("Error on creating Graph Client", MqEventLog.EventLogLevel.VERBOSE);
                    }
                    else
                    {
                        foreach (var mappedUserGroup in rule.MappedGroups.List)
                        {
                            SyncGroupUsers(mappedUserGroup, importer, graphSvcClient);
                        }
                    }


                }
                catch (Exception e)
                {
                    // Catches failures while enumerating the mapped groups; errors inside one
                    // group are already handled within SyncGroupUsers, so the remaining groups
                    // continue.
                    MqEventLog.LogError(e, MqEventLog.EventLogLevel.VERBOSE);
                }

                importer.UpdateGroups(importer.ImpRuleDefinition);

                rule.FinalizeImport(1);
            }
            catch (Exception e)
            {

                MqEventLog.LogError($"GetAzureUsers: {e}");
            }
        }

        /// <summary>
        /// Only enabled rules whose scheduled task reports it is time to run trigger work; each
        /// such rule starts a syncMS call through a new web API client and then marks its task run
        /// as finished. Rules without a scheduled task are skipped.
        /// </summary>
        public void Sync()
        {
            foreach (var importRule in _mIntegr)
            {
                if (!importRule.Enabled)
                {
                    continue;
                }

                ScheduledTask scheduledTask = importRule.GetScheduledTask();
                if (scheduledTask == null || !scheduledTask.IsTimeToRun())
                {
                    continue;
                }

                var api = new BRAVOVIOWebAPIClient(_session, "");
                api.syncMS(false);

                scheduledTask.FinishRun();
            }
        }

        public bool SyncAll()
        {
            bool result = false;
            try
            {
                // Loads the enabled rules afresh instead of using the constructor's list, and
                // keeps only those whose own IsTimeToRun is true.
                List<ImportRule> integrations = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.COMPUTER, ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10, _session);
                if (integrations != null)
                {
                    integrations = integrations.Where(r => r.IsTimeToRun()).ToList();
                    MqEventLog.LogInformation("MSGraphImporter.SyncAll." + integrations.Count);
                    if (integrations.Count > 0)
                    {
                        MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + integrations.Count + " rules from Azure", MqEventLog.EventLogLevel.VERBOSE);
                        var entitiesField = _session.Projects.Get(VNProject.ProjTemplate.IMPORT_RULES).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                        foreach (var rule in integrations)
                        {
                            // Reads the rule's multi-choice entities field as project IDs, which
                            // RunSelected compares against ProjTemplate values.
                            var entities = rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(entitiesField);
                            rule.Logger.Clear();
                            rule.Logger.LogInformation("Entities:" + entities.Count + " found", MqEventLog.EventLogLevel.VERBOSE);
                            // Connector and AssetImporter are replaced for each rule, so after the
                            // loop they refer to the last rule processed.
                            this.Connector = new AzureConnector(rule);
                            AssetImporter = new AzureAssetImporter(rule);

                            //Find if Import rules must be executed
                            RunSelected(entities);
                            rule.Logger.LogInformation("Ran:" + string.Join(",", entities), MqEventLog.EventLogLevel.VERBOSE);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("SyncAll: there are no import rules to execute", MqEventLog.EventLogLevel.VERBOSE);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here aborts every remaining rule, not only the current one.
                MqEventLog.LogError("SynAll: " + ex, MqEventLog.EventLogLevel.VERBOSE);
            }
            return result;
        }

        /// <summary>
        /// Adds error message to the given import rule 
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="message">Message to write to the rule</param>
        internal static void SaveErrorsToRule(ImportRule rule, string message)
        {
            // Null rules and blank messages are ignored; other messages go to the rule's logger at
            // critical level.
            if (rule != null && !string.IsNullOrWhiteSpace(message))
            {
                rule.Logger.LogInformation(message, MqEventLog.EventLogLevel.CRITICAL);
            }
        }

        /// <summary>
        /// Executes Integrations
        /// </summary>
        public void RunSelected(List<int> entities)
        {
            // Users run first, with their own initialize and finalize cycle inside ImportUsers;
            // then the rule is initialized again for devices. For example, entities {COMPUTER,
            // ENTRA_DEVICE} run both device imports and then a single FinalizeImport(2). A null
            // list does nothing.
            if (entities != null)
            {

                if (entities.Contains((int)ProjTemplate.USER))
                {
                    ImportUsers(this.AssetImporter.Rule);
                }

                AssetImporter.Rule.InitializeImport(false);
                if (entities.Contains((int)ProjTemplate.COMPUTER))
                {
                    AssetImporter.ImportDevices(Connector);
                }

                if (entities.Contains((int)ProjTemplate.ENTRA_DEVICE))
                {
                    AssetImporter.ImportEntraDevices(Connector);
                }

                if (entities.Contains((int)ProjTemplate.COMPUTER) || entities.Contains((int)ProjTemplate.ENTRA_DEVICE))
                {
                    AssetImporter.Rule.FinalizeImport(2);
                }
            }
        }

        private void ImportSoftware(ImportRule importRule)
        {
        }

        private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {
            try
            {
                var error = string.Empty;
                userImpRule.ImpRuleDefinition.Logger.LogInformation("Synchronizing with Azure group: " + mappedUserGroup.ExternalName, MqEventLog.EventLogLevel.VERBOSE);
                // Filters groups by exact display name as an OData string; single quotes are
                // doubled and a null name becomes empty, e.g. O'Brien Team becomes displayName eq
                // 'O''Brien Team'.
                var groups = graphSvcClient.Groups.Request().Filter("displayName eq '" + (mappedUserGroup.ExternalName ?? string.Empty).Replace("'", "''") + "'").GetAsync();
                // WaitForTask returns error text rather than throwing; the text is recorded on the
                // rule, and the group is used only if Connector.ShouldContinue holds and the task
                // completed.
                error = global::RecordImporter.Connector.WaitForTask(groups, _session);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    SaveErrorsToRule(userImpRule.ImpRuleDefinition, $"SyngGroupUsers error Found:{error}, trying to get " + $"{mappedUserGroup.ExternalName}");
                }
                if (Connector.ShouldContinue && groups.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    var groupsCollection = groups.Result;
                    var groupImporter = new AzureGroupImporter(userImpRule, _session, graphSvcClient, Connector);

                    if (groupsCollection.Count > 0)
                    {
                        // Only the first group with that display name is imported; further groups
                        // sharing the name are ignored.
                        var group = groupsCollection[0];
                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.CRITICAL);
                        if (groupImporter.ImportUsers(group, mappedUserGroup.InternalName).Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {
                            userImpRule.ImpRuleDefinition.Logger.LogInformation("Finished getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.CRITICAL);
                        }
                        else
                        {
                            MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName);
                        }
                        // During maintenance working hours each processed group is followed by a
                        // 10-second pause, which lengthens imports with many mapped groups.
                        if (new WorkingHours(WorkingHours.Type.Maintenance).IsNowWorkingTime())
                        {
                            System.Threading.Thread.Sleep(10 * 1000);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here so that ImportUsers moves on to the next mapped group.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.CRITICAL);
            }
        }
    }
}
