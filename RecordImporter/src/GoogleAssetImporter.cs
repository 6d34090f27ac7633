/*
 * Synchronizes Chrome OS devices from the Google Admin Directory into the asset project opened at
 * construction, and reconciles existing asset records against Google. The public Import first
 * resolves the time window and continuation flag, then fetches either one device or each
 * configured top-level OU, passing each fetched page through ImportProcess with a
 * GoogleAssetConverter. ReconcileAndAddIfMissing pages through all devices per OU and checks each
 * serial against the project. It can correct matching records, then imports missing serials one by
 * one through Import. The import rule is shared state: filters, logger, commit points and stored
 * timestamps.
 */
#define TIMEIT
#define TCPPROFILING
#undef TCPPROFILING
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    public class GoogleAssetImporter
    {
        public const string IMPORT_FOLDER_CHROMEBOOKS = "ChromeOsDevices";
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";

        MqCensusSessionCore _session;
        /// <summary>
        /// The GoogleAssets project opened in the constructor; record lookups, the query read in
        /// Import and every converter run against it.
        /// </summary>
        VNProject _assetProject;
        /// <summary>
        /// When null, Import only sets the log number and returns; the reconciliation entry points
        /// do not check it.
        /// </summary>
        DirectoryService _directoryService;
        /// <summary>
        /// Shared across calls: supplies Source_Filter_1 (the top-level OU list), Source_Filter_2
        /// (extra filter text), the logger, the DTS record holding sync timestamps, and CommitLog.
        /// </summary>
        ImportRule _importRule;

        /// <summary>
        /// One instance binds a directory service, session and rule; the project is opened once
        /// here and reused by every import and reconciliation call.
        /// </summary>
        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
            _assetProject = _session.OpenProject(VNProject.ProjTemplate.GoogleAssets);
        }


        /// <summary>
        /// Entry point for a regular or single-device sync; any exception is logged and not
        /// rethrown, so the per-serial loop in Import(List&lt;string&gt;) moves on to the next
        /// serial.
        /// </summary>
        public void Import(ImportProcessParameters parameters)
        {
            try
            {
                Import_Chromebooks(parameters);
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }
        private void Import_Chromebooks(ImportProcessParameters parameters)
        {
            try
            {
                // Set before the service check, so log commits made under these parameters use the
                // converter's log number.
                parameters.LogNumber = GoogleAssetConverter.LOG_NUMBER;
                if (_directoryService != null)
                {
                    if (parameters.ResetCountersOnStart)
                    {
                        _importRule.InitializeImport();
                    }
                    // Cleared after first use, so when the same parameters object is passed again,
                    // as in the per-serial loop, counters accumulate instead of being reset on
                    // each call.
                    parameters.ResetCountersOnStart = false;

                    string logMessage;
                    var query = _assetProject.Queries.Get(100);
                    if (query != null && query.ConditionExpressions.Count > 0)
                    {
                        logMessage = $"Devices need to meet these conditions of the query 'System: Sync From Google': {query.ConditionExpressions.Print()}\n";
                    }
                    else
                    {
                        logMessage = "Since the query 'System: Sync From Google' has no conditions, it will not be used to additionally filter them ";
                    }
                    logMessage += "before synchronizing with VIZOR.";
                    // Resolved before ImportProcess is built from these parameters, so the window
                    // and continuation flag are final when the process and converters see them.
                    SetImportTimeRange(parameters);
                    parameters.UseImportContinuation = UseImportContinuation(parameters);
                    ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess = new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(_assetProject, _importRule, parameters);
                    GoogleConnector gCon = new GoogleConnector(_importRule, _directoryService);
                    // A non-empty ImportItemOnly switches to single-device mode, and the OU list
                    // is not used.
                    if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                    {
                        Import_OneDevice(parameters, gCon, importProcess);
                    }
                    else
                    {
                        Import_ChromebooksFromTopOUs(parameters, gCon, importProcess);
                    }
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// DateTime.MaxValue marks a bound as unset and only unset bounds are filled, so a caller
        /// value such as the DateTime.MinValue used by the serial-number import is kept as is.
        /// </summary>
        private void SetImportTimeRange(ImportProcessParameters parameters)
        {
            if (parameters.ImportFromTS == DateTime.MaxValue)
            {
                parameters.ImportFromTS = _importRule.GetTimestampToImportFrom(_assetProject, parameters);
            }
            if (parameters.ImportUntilTS == DateTime.MaxValue)
            {
                var ts = _importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.End_Date);
                // An End_Date of DateTime.MinValue is treated as no end date: ImportUntilTS stays
                // at MaxValue.
                if (ts != DateTime.MinValue)
                {
                    parameters.ImportUntilTS = ts;
                }
            }
        }

        /// <summary>
        /// Decides whether a top-level OU is fetched with one request that includes its child OUs;
        /// an "id:" token in Source_Filter_2 or a single-item import selects that mode, and the
        /// debug line records the choice.
        /// </summary>
        private bool ScanAllOUsInOneQuery(ImportProcessParameters parameters)
        {
            bool ret = false;
            if (!string.IsNullOrEmpty(_importRule.Source_Filter_2))
            {
                // Any occurrence of "id:" in the filter text is enough.
                ret = _importRule.Source_Filter_2.Contains("id:");
            }
            if (!ret && !string.IsNullOrEmpty(parameters.ImportItemOnly))
            {
                ret = true;
            }

            if (!ret)
            {
                ret = true;
            }
            if (ret)
            {
                _importRule.Logger.LogInformation("- Doing the scan in one query including the OU children - ", MqEventLog.EventLogLevel.Debug);
            }
            return ret;
        }
        private void Import_ChromebooksFromTopOUs(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            // Source_Filter_1 holds the multi-choice list of top-level OUs; a non-empty override
            // on the parameters replaces the whole list for this run.
            MultiChoiceValues mcValues = new MultiChoiceValues(_importRule.Source_Filter_1);
            if (!string.IsNullOrEmpty(parameters.OverWrite_Source_Filter_1))
            {
                mcValues = new MultiChoiceValues(parameters.OverWrite_Source_Filter_1);
            }
            int total = 0;
            // StartTime is set once for the run, so the rate logged after each OU is averaged over
            // everything processed so far.
            importProcess.Progress.StartTime = DateTime.Now;
            double processRateAssetsPerMin = 0;
            string syncedDevicesDescription = "ALL devices changed after the last sync";
            // Only the wording of the log messages changes here.
            if (parameters.QueryNewEntitiesOnly)
            {
                syncedDevicesDescription = "NEW devices enrolled after the last sync";
            }
            syncedDevicesDescription += $". The device(s) will be synchronized scanning on these top level OUs:\n" + String.Join("\n", mcValues.Values);
            _importRule.Logger.LogInformation($"\n***************************************\n{importProcess.Progress.StartTime}: Starting to Sync {syncedDevicesDescription}", MqEventLog.EventLogLevel.Inf);
            foreach (var topLevelOU in mcValues.Values)
            {
                
                // In one-query mode each top-level OU is fetched with its children; a
                // doNotTryAgain result stops the remaining top-level OUs as well.
                if (ScanAllOUsInOneQuery(parameters))
                {
                    Import_ChromebooksFromOneOU(parameters, gCon, importProcess,
                      topLevelOU, true 
                      , out bool doNotTryAgain);
                    if (doNotTryAgain)
                    {
                        break;
                    }
                }
                else
                {
                    Import_ChromebooksFromOUAndChildOUCrawling(parameters, gCon, importProcess, topLevelOU);
                }
                    
                total += importProcess.Progress.TotalProcessed;
                // Example: a total of 600 two minutes after StartTime gives 300.00 assets per
                // minute.
                processRateAssetsPerMin = (double)total / ((DateTime.Now - importProcess.Progress.StartTime).TotalMinutes);
                _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing {syncedDevicesDescription} from OU:{topLevelOU}. Total Processed so far: {total}. Rate (assets/min): {processRateAssetsPerMin:N2}%", MqEventLog.EventLogLevel.Inf);
                // Commit point after every OU, before the next OU starts.
                _importRule.CommitLog(parameters.LogNumber);
            }

            _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing {syncedDevicesDescription}. Total Processed: {total}. Top level OUs scanned: {String.Join("\n", mcValues.Values)}\n***************************************\n. Rate (assets/min): {processRateAssetsPerMin:N2}%", MqEventLog.EventLogLevel.Inf);
        }

        /// <summary>
        /// Passes an empty OU with children included; the device itself is picked through
        /// parameters.ImportItemOnly, which reaches the request builder along with the parameters.
        /// </summary>
        private void Import_OneDevice(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            _importRule.Logger.LogInformation($"\n***************************************\n{importProcess.Progress.StartTime}: Starting to Sync the device {parameters.ImportItemOnly}", MqEventLog.EventLogLevel.Inf);

            Import_ChromebooksFromOneOU(parameters, gCon, importProcess,
                "",
                true,
                out bool doNotTryAgain);

            _importRule.Logger.LogInformation($"{DateTime.Now}: Finished importing the device {parameters.ImportItemOnly}. Total Processed: {importProcess.Progress.TotalProcessed}\n***************************************\n", MqEventLog.EventLogLevel.Inf);
        }

        /// <summary>
        /// Crawling variant: the OU is fetched without children, then every descendant returned by
        /// GetAllOUChildren is fetched on its own, also without children.
        /// </summary>
        private void Import_ChromebooksFromOUAndChildOUCrawling(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess, string ou)
        {
            try
            {
                Import_ChromebooksFromOneOU(parameters, gCon, importProcess,
                    ou, false
                    , out bool doNotTryAgain);

                // If the parent OU's request reports doNotTryAgain, all child OUs are skipped.
                if (!doNotTryAgain)
                {
                    // ok do the OU reccursion...
                    var ous = gCon.GetAllOUChildren(ou);
                    int indexOU = 1;
                    foreach (var curOU in ous)
                    {
                        _importRule.Logger.LogInformation($"{DateTime.Now}\tProcessing child OU\t{curOU} ({indexOU}/{ous.Count()}).", MqEventLog.EventLogLevel.Inf);
                        Import_ChromebooksFromOneOU(parameters, gCon, importProcess, curOU, false, out doNotTryAgain);
                        // The same stop rule applies to children: the first doNotTryAgain ends the
                        // crawl.
                        if (doNotTryAgain)
                        {
                            break;
                        }
                        indexOU++;
                    }
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// Fetches the first page for one OU and hands it, with the request, to importProcess.
        /// doNotTryAgain is what ExecuteRequest reports, and callers stop scanning further OUs when
        /// it is true.
        /// </summary>
        private void Import_ChromebooksFromOneOU(ImportProcessParameters parameters, GoogleConnector gCon, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess, string ou, 
            bool includeChildrenOUs, 
            out bool doNotTryAgain)
        {
            // Assigned before the try so the out value is defined even when an exception is caught
            // below.
            doNotTryAgain = false;
            try
            {
                var googleScanningType = ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC; //Don't include the custom annotated fields.
                // FULL is used unless minimum source info is requested; BASIC leaves out the
                // custom annotated fields.
                if (!parameters.ImportMinimumSourceInfo)
                {
                    googleScanningType = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                }
                var request = gCon.GetDevicesRequest(ou, googleScanningType, parameters, includeChildrenOUs);

                // Taken before the request runs, so the LastNewTS stored below is never later than
                // the moment Google was queried.
                var dtLastSync = DateTime.Now;
                //execute
                var chromebooksPage = GoogleConnector.ExecuteRequest(request, _importRule, out doNotTryAgain);

                int count = 0;
                // count reflects only the first page returned.
                if (chromebooksPage.Chromeosdevices != null)
                {
                    count = chromebooksPage.Chromeosdevices.Count;
                }
                // In new-entities mode LastNewTS is stored even when the page is empty or
                // doNotTryAgain is set.
                if (parameters.QueryNewEntitiesOnly)
                {
                    _importRule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastNewTS, dtLastSync);
                }
                _importRule.Logger.LogInformation($"Google returned: {count} devices in the first page for the specified query and OU {(includeChildrenOUs ? " (including child OUs): " : " (not including child OUs): ")}{ou}", MqEventLog.EventLogLevel.Debug);
                parameters.FirstLogHeader = "OU: " + ou + ", Google Query:" + request.Query;
                // Nothing is imported when the first page is empty or doNotTryAgain is set; the
                // pending log is still committed.
                if (chromebooksPage != null && count > 0 && (doNotTryAgain == false))
                {
                    GoogleAssetConverter googleConverter = new GoogleAssetConverter(_assetProject, _importRule, parameters);
                    importProcess.Import(request, ref chromebooksPage, googleConverter, null);
                }
                else
                {
                    _importRule.CommitLog(parameters.LogNumber);
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// Keeps the caller's continuation flag, except that new-entities mode or any non-empty
        /// Source_Filter_2 turns it off. Example: UseImportContinuation true with Source_Filter_2
        /// empty and QueryNewEntitiesOnly false stays true.
        /// </summary>
        private bool UseImportContinuation(ImportProcessParameters parameters)
        {
            bool ret = parameters.UseImportContinuation;
            if (parameters.QueryNewEntitiesOnly)
            {
                ret = false;
            }
            else
            {
                if (!string.IsNullOrEmpty(_importRule.Source_Filter_2))
                {
                    ret = false;
                }
            }
            return ret;
        }



        /// <summary>
        /// Options for ReconcileAndAddIfMissing. By default Google's OU is copied on mismatch,
        /// missing serials are imported and ReconcileOnlyActiveInGoogle is true; linking,
        /// reconciling existing assets and detailed reporting are off.
        /// </summary>
        public class ReconciliationParams
        {
            public bool LinkAssetWithGoogle { get; set; } = false;
            public bool IfOUIsDifferentGetFromGoogle { get; set; } = true;
            public bool ReconcileExistingAssets { get; set; } = false;
            public bool ReconcileOnlyActiveInGoogle { get; set; } = true;
            public bool ImportMissingItems { get; set; } = true;
            public bool ReportDetails { get; set; } = false;
            /// <summary>
            /// Appended to Source_Filter_2 only while the reconciliation request is built; a null
            /// value adds just the two separating spaces.
            /// </summary>
            public string ExtraFilterQuery { get; set; } = null;
        }
        #region Reconcile And Add 
        /// <summary>
        /// This is a special scan to identify devices that are not seen by other methods.
        /// 
        /// </summary>
        public void ReconcileAndAddIfMissing(ReconciliationParams reconParams)
        {
            try
            {
                GoogleConnector gCon = new GoogleConnector(_importRule, _directoryService);
                // Unlike Import, the OU list here comes only from Source_Filter_1, with no per-run
                // override.
                MultiChoiceValues mcValues = new MultiChoiceValues(_importRule.Source_Filter_1);
                _importRule.Logger.LogInformation($"\n***************************************\n{DateTime.Now}: Starting to rconcile devices in all designated OUs. This is a special scan to identify devices that are not seen by other methods.. Top level OUs to scan: {String.Join(",", mcValues.Values)}", MqEventLog.EventLogLevel.Inf);
                _importRule.CommitLog(GoogleAssetConverter.LOG_NUMBER);
                foreach (var oupath in mcValues.Values)
                {
                    // includeChildrenOUs is true, so each top-level OU is scanned with its
                    // children through one paged request.
                    ReconcileAndAddIfMissing_FromOU(gCon, oupath, true, reconParams);
                }
                _importRule.Logger.LogInformation($"\n***************************************\n{DateTime.Now}: Finished sync'ing NEW devices (in all designated OUs). . Top level OUs scanned: {String.Join(",", mcValues.Values)}", MqEventLog.EventLogLevel.Inf);
                _importRule.CommitLog(GoogleAssetConverter.LOG_NUMBER);
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }



        /// <summary>
        /// Pages through every device the request returns for one OU and collects serials absent
        /// from the project. Optionally reconciles the serials that are present, then imports the
        /// missing ones one at a time.
        /// </summary>
        private void ReconcileAndAddIfMissing_FromOU(GoogleConnector gCon, string ou,
            bool includeChildrenOUs,
            ReconciliationParams reconParams )
        {
            try
            {
                var googleScanningType = ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC;
                // FULL projection is requested only when existing assets will be compared field by
                // field.
                if (reconParams.ReconcileExistingAssets)
                {
                    googleScanningType = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                }
                //All. Includes all Chrome devices associated with the account, regardless of their enrollment status.
                string origFilter = _importRule.Source_Filter_2;
                // The extra filter sits in Source_Filter_2 while GetAllDevicesRequest builds the
                // request and is removed right after, so the rule's stored filter is unchanged for
                // later imports. Example: "a" with ExtraFilterQuery "b" becomes "a  b".
                _importRule.Source_Filter_2 += "  " + reconParams.ExtraFilterQuery;
                var requestAll = gCon.GetAllDevicesRequest(ou, googleScanningType, includeChildrenOUs, reconParams.ReconcileOnlyActiveInGoogle);

                _importRule.Source_Filter_2 = origFilter;

                var chromebooksPage = GoogleConnector.ExecuteRequest(requestAll, _importRule, out bool errorForceStop);

                int count = 0;
                string includeChildrenOUDesc = (includeChildrenOUs ? " (and inside OUs)" : " (but not inside OUs)");
                // Shared across all pages, so a serial seen on several pages is listed once.
                List<string> assetsNotFound = new List<string>();
                while (chromebooksPage != null && chromebooksPage.Chromeosdevices != null && chromebooksPage.Chromeosdevices.Count > 0)
                {
                    VerifyAndReconcileDevices(chromebooksPage.Chromeosdevices, assetsNotFound, ou, reconParams);
                    count += chromebooksPage.Chromeosdevices.Count;
                    MqEventLog.LogInformation($"{DateTime.Now}: Verifying assets from OU {ou}{includeChildrenOUDesc}. {count} verified so far");
                    // The same request object is reused with the next page token; an empty token
                    // means the last page has been processed.
                    requestAll.PageToken = chromebooksPage.NextPageToken;

                    if (string.IsNullOrEmpty(requestAll.PageToken))
                    {
                        break;
                    }

                    chromebooksPage = GoogleConnector.ExecuteRequest(requestAll, _importRule, out errorForceStop);
                    // Stops the scan of this OU once more than 300,000 devices have been verified.
                    if (count > 300 * 1000)
                    {
                        break;
                    }
                }
                // Missing serials are imported only when requested; otherwise the scan just
                // verifies and reconciles.
                if (reconParams.ImportMissingItems)
                {
                    string assetsNotFoundList = String.Join(",", assetsNotFound);
                    _importRule.Logger.LogInformation($"\n{DateTime.Now}: {count} assets verified in OU {ou}{includeChildrenOUDesc}.\nMissing assets:{assetsNotFound.Count}\n{assetsNotFoundList}", MqEventLog.EventLogLevel.Inf);
                    _importRule.CommitLog(GoogleAssetConverter.LOG_NUMBER);

                    // Each missing serial becomes a separate single-device Import call.
                    Import(assetsNotFound);
                }
                _importRule.CommitLog(GoogleAssetConverter.LOG_NUMBER);
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// Checks one page of devices. A serial not found in the project's SerialNumber field goes
        /// into the shared missing list, and a found one is reconciled when ReconcileExistingAssets
        /// is set.
        /// </summary>
        private void VerifyAndReconcileDevices(IList<ChromeOsDevice> chromeosdevices,List<string> assetsNotFound, string ou, ReconciliationParams reconParams)
        {
            try
            {
                List<string> thisRoundSerialNumbersToImport = new List<string>();
                // The Dbg level is pushed for the loop and popped after it; the two calls must
                // stay paired.
                _importRule.Logger.PushLevel(MqEventLog.EventLogLevel.Dbg);
                foreach (var chromebook in chromeosdevices)
                {
                    var snField = _assetProject.Fields.GetField(Asset.DtsFields.SerialNumber);
                    string serial = chromebook.SerialNumber;
                    DtsRecord assetRec = null;
                    if (!_assetProject.Records.Exists(snField, serial, ref assetRec))
                    {
                        if (!assetsNotFound.Contains(serial))
                        {
                            assetsNotFound.Add(serial);
                        }
                    }
                    else
                    {
                        if (reconParams.ReconcileExistingAssets)
                        {
                            ReconcileGoogleDeviceWithVZAsset(chromebook, assetRec, reconParams);
                        }
                    }
                    // Every serial on the page, found or not, goes into the report list.
                    thisRoundSerialNumbersToImport.Add(serial);
                }
                _importRule.Logger.PopLevel();
                var sns = string.Join(",", thisRoundSerialNumbersToImport);
                // The list is written when details are requested or the logger's current level,
                // compared as an integer, is at least Debug.
                if (reconParams.ReportDetails || _importRule.Logger.CurrentLogLevel >= (int)MqEventLog.EventLogLevel.Debug)
                {
                    _importRule.Logger.LogInformation(DateTime.Now + ": These assets were verified and reconciled with VZ:\n" + sns);
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// One parameters object is reused for all serials. ImportFromTS = MinValue is not the
        /// MaxValue sentinel, so SetImportTimeRange keeps it and no stored timestamp narrows the
        /// lookup. Once the first call clears ResetCountersOnStart, later serials keep the
        /// counters.
        /// </summary>
        private void Import(List<string> serialNumbersToImport)
        {
            try
            {
                var parameters = new ImportProcessParameters();
                parameters.ImportFromTS = DateTime.MinValue;

                foreach (var serial in serialNumbersToImport)
                {
                    parameters.ImportItemOnly = serial;
                    MqEventLog.LogInformation("Adding asset:" + serial,MqEventLog.EventLogLevel.Inf, "Import");
                    Import(parameters);
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }


        /// <summary>
        /// Imports devices that were already fetched, without a Google request: the converter is
        /// attached to the process directly, and the list goes to ImportPage as one page.
        /// </summary>
        private void ImportChromebooksList_Fast(IList<ChromeOsDevice> devicesToImport)
        {
            var parameters = new ImportProcessParameters();
            parameters.ImportFromTS = DateTime.MinValue;
            ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess =
                new ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices>(_assetProject, _importRule, parameters);
            GoogleAssetConverter googleConverter = new GoogleAssetConverter(_assetProject, _importRule, parameters);
            importProcess.Converter = googleConverter;
            importProcess.ImportPage(devicesToImport);
            _importRule.Logger.LogInformation("Added assets [Fast Method]:" + string.Join(",", devicesToImport.Select(x => x.SerialNumber)), MqEventLog.EventLogLevel.Debug);

        }
        /// <summary>
        /// Crawling variant of the reconciliation: the OU is scanned without children, then each
        /// descendant from GetAllOUChildren is scanned separately, with no early stop between them.
        /// </summary>
        private void AddIfMissing_FromOUAndChildren(GoogleConnector gCon,  string ou, ReconciliationParams reconParams)
        {
            try
            {
                ReconcileAndAddIfMissing_FromOU(gCon, ou, false, reconParams);
                var allOUsChildren = gCon.GetAllOUChildren(ou);
                if (allOUsChildren != null)
                {
                    int indexOU = 1;
                    foreach (var childOU in allOUsChildren)
                    {
                        _importRule.Logger.LogInformation($"{DateTime.Now}\tProcessing child OU\t{childOU} ({indexOU}/{allOUsChildren.Count()}).", MqEventLog.EventLogLevel.Inf);
                        ReconcileAndAddIfMissing_FromOU(gCon, childOU, false, reconParams);
                        indexOU++;
                    }
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }
        #endregion
        #region Reconcile and Link

        /// <summary>
        /// Compares a Google device with its asset record. Integration source, source type and
        /// External ID mismatches are fixed only when LinkAssetWithGoogle is set. An OU mismatch
        /// takes Google's OU when IfOUIsDifferentGetFromGoogle is set. An asset tag mismatch is
        /// only reported.
        /// </summary>
        private void ReconcileGoogleDeviceWithVZAsset(ChromeOsDevice gDevice , DtsRecord assetRec, ReconciliationParams reconParams)
        {
            try
            { 
                string msgResult = "";
                bool needsUpdate = false;
                bool updateOU = false;
                // fvCol gathers the values to write; fvColOrig holds the stored values the checks
                // compare against.
                FieldValueCollection fvCol = assetRec.FieldValuesToSave();
                FieldValueCollection fvColOrig = assetRec.GetMultipleFieldValues(new DeclaredDtsField[]
                {Asset.DtsFields.IntegrationSource ,
                    Asset.DtsFields.Source_Type ,
                    Asset.DtsFields.Organizational_Unit ,
                    Asset.DtsFields.AssetTag ,
                    Asset.DtsFields.ExternalID ,
                    Asset.DtsFields.AssetType
                });
                int origIS = fvColOrig.GetValueL(Asset.DtsFields.IntegrationSource);
                // A record whose integration source is not this rule's ID is flagged, and relinked
                // only when LinkAssetWithGoogle is set.
                if (origIS != _importRule.ID)
                {
                    msgResult += "the integration source is currently not " + _importRule.ID + " but " + origIS;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        msgResult += "... fixing the link";
                        needsUpdate = true;
                    }
                }
                int origSourceType = fvColOrig.GetValueL(Asset.DtsFields.Source_Type);
                if (origSourceType != (int)SourceTypeFieldValues.ChromeOS)
                {
                    msgResult += "the source type is currently not " + _importRule.ImportSource + " but " + origSourceType;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        msgResult += "... fixing the link";
                        needsUpdate = true;
                    }
                }

                string ouVZ = fvColOrig.GetValueS(Asset.DtsFields.Organizational_Unit);
                if (gDevice.OrgUnitPath != ouVZ)
                {
                    msgResult += "the OU in VZ is:" + ouVZ + " but in Google:" + gDevice.OrgUnitPath + ", ";
                    if (reconParams.IfOUIsDifferentGetFromGoogle)
                    {
                        msgResult += "... getting the OU from Google";
                        fvCol.Add(Asset.DtsFields.Organizational_Unit, gDevice.OrgUnitPath);
                    }
                    // updateOU is set on any OU difference, which makes the record update below
                    // run.
                    updateOU = true;
                }
                string assetTagVZ = fvColOrig.GetValueS(Asset.DtsFields.AssetTag);
                if (gDevice.AnnotatedAssetId != assetTagVZ)
                {
                    msgResult += "the Asset Tag in VZ is:" + assetTagVZ + " but in Google it is:" + gDevice.AnnotatedAssetId + ", ";
                }
                string googleDeviceIDVZ = fvColOrig.GetValueS(Asset.DtsFields.ExternalID);

                if (gDevice.DeviceId != googleDeviceIDVZ)
                {
                    msgResult += "the External ID in VZ is:" + googleDeviceIDVZ + " but the Google ID is:" + gDevice.DeviceId;
                    if (reconParams.LinkAssetWithGoogle)
                    {
                        msgResult += "... fixing the link";
                        needsUpdate = true;
                    }
                }
                // An empty message means every compared field matched.
                if (!string.IsNullOrEmpty(msgResult))
                {
                    _importRule.Logger.LogInformation(DateTime.Now + ": Notes after the reconciliation of the asset with SN:" + gDevice.SerialNumber + " : " + msgResult);
                }
                else if (reconParams.ReportDetails) 
                {
                    _importRule.Logger.LogInformation(DateTime.Now + ": The asset with SN:" + gDevice.SerialNumber + " was checked and the Asset ID, OU and Google ID are the same "); 
                }
                if (needsUpdate)
                {
                    // Linking runs before the update and receives the same collection that
                    // assetRec.Update then saves.
                    new GoogleDevice(gDevice, _importRule, _session).LinkToVZAsset(fvCol);
                }
                // The record is written when the OU differed or a link fix was requested.
                if (updateOU || needsUpdate)
                {
                    assetRec.Update(fvCol, true);
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }

        }

        #endregion
        #region Test Functions
        /// <summary>
        /// Calls ImportOne_SpecificFieldsOnly with importCustomFieldsOnly and
        /// forceImportCustomFields both true, so only the custom annotated fields of one existing
        /// asset are refreshed.
        /// </summary>
        public static void ImportOne_CustomFields_RegardlessOfSyncCustomFieldsSetting(ChromeOsDevice assetSrc,  GoogleAssetConverter googleConverter, VNProject assetProject)
        {
            try
            {
                ImportOne_SpecificFieldsOnly(assetSrc, googleConverter, assetProject, true, true);
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }

        /// <summary>
        /// Fills a temporary AssetBase from the device with either only the custom annotated fields
        /// or the converter's specific data. Then it updates the record whose External ID field
        /// matches the device ID; nothing is created when no record matches, and a null device does
        /// nothing.
        /// </summary>
        public static void ImportOne_SpecificFieldsOnly(ChromeOsDevice assetSrc, GoogleAssetConverter googleConverter, VNProject assetProject, bool importCustomFieldsOnly, bool forceImportCustomFields )
        {
            AssetBase newitem = null;
            try
            {
                if (assetSrc != null)
                {
                    newitem = new AssetBase(assetProject);
                    newitem.ExternalID = assetSrc.DeviceId;
                    newitem.SerialNumber = assetSrc.SerialNumber;
                    if (importCustomFieldsOnly)
                    {
                        googleConverter.FillCustomAnnotatedFields(assetSrc, newitem, forceImportCustomFields);
                    }
                    else
                    {
                        googleConverter.FillSpecificData(assetSrc, newitem );
                    }
                    // The key field comes from the converter, so the lookup uses the same External
                    // ID field that the converter fills.
                    int extIDFld = googleConverter.GetExternalIDField();
                    var rec = assetProject.Records.GetRecordWithKeyMatchInField(assetSrc.DeviceId, extIDFld );
                    if (rec != null)
                    {
                        googleConverter.UpdateAsset(newitem, rec, new Profiler());
                    }
                }
            }
            catch (Exception pex)
            {
                MqEventLog.LogError(pex);
            }
        }
        #endregion
    }

}
