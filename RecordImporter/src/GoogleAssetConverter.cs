/*
 * Converts Chrome OS devices read from the Google Admin Directory API into asset records. Pages of
 * devices pass back and forth through the ref devices collection: GetPageToImport takes the device
 * list out of it, and AfterPageImport replaces it with the next page fetched with the page token.
 * For each device, ValidateAdd runs a chain of filters (device ID, OU, continuation point, change
 * date, sync query). FillSpecificData then copies device properties into the asset's
 * AdditionalData and registers manufacturer, model and OU values as choice values in the assets
 * project. The import rule, its Parameters and the assets project are shared state that all of
 * these steps read.
 */
using Google.Apis.Admin.Directory.directory_v1;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using CyneZo;
using static Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevice;
using GooDevice = Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevice;
using GooDevices = Google.Apis.Admin.Directory.directory_v1.Data.ChromeOsDevices;

namespace RecordImporter
{
    /// <summary>
    /// The type arguments are the single Google device and the paged device collection the
    /// Directory API returns for one list request.
    /// </summary>
    public class GoogleAssetConverter : AssetConverter<GooDevice, GooDevices>
    {
        /// <summary>
        /// Sets the default PageSize. ValidateAdd also uses it as the threshold: when MaxToProcess
        /// is below it and not 0, full device details go into the log.
        /// </summary>
        public const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        public const int LOG_NUMBER = 2;

        /// <summary>
        /// The assets project supplies the fields, choice tables and records used for choice
        /// registration and existence lookups, and _session is taken from it in the constructor.
        /// </summary>
        private VNProject _assetsProject;
        private MqCensusSessionCore _session;
        private ImportRule _importRule;
        private DateTime _importOnlyChangedSince;//Update Google Workspace import with filter on when the device was changed for the last time

        /// <summary>
        /// Starts at 100 devices per page unless a caller sets another size.
        /// </summary>
        public override int PageSize { get; set; } = MAX_RESULTS_PER_QUERY_PAGE;

        public GoogleAssetConverter(VNProject assetsProject, ImportRule importRule, ImportProcessParameters parameters) : base(assetsProject.Session, importRule)
        {
            _assetsProject = assetsProject;
            _session = _assetsProject.Session;
            _importRule = importRule;
            // Becomes the cutoff that HasChangedInGoogleSince compares last-sync and last-active
            // dates against.
            _importOnlyChangedSince = parameters.ImportFromTS;
            // Parameters must be set here, because the field filter (OnlyImportTheseFields), the
            // deprovisioned handling and the paging log all read it later.
            this.Parameters = parameters;
        }

        /// <summary>
        /// Writes Allocated_To_Person only when custom fields may be imported for this device and
        /// the field filter is null or lists that field.
        /// </summary>
        private void SetAnnotatedUser(GooDevice assetSrc, AssetBase assetToImport, bool forceImportCustomFields)
        {
            if (ShouldImportCustomFields(assetSrc, forceImportCustomFields))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.Allocated_To_Person.ID))
                {
                    // A blank annotated user skips the lookup. Otherwise the trimmed value is
                    // matched against any key of the session's user accounts, and no match leaves
                    // Allocated_To_Person unset.
                    UserAccount user = string.IsNullOrWhiteSpace(assetSrc.AnnotatedUser) ? null : _session.UserAccounts.FirstWithAnyKey(assetSrc.AnnotatedUser.Trim());
                    if (user != null)
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, user.ID);
                }
            }
        }

        /// <summary>
        /// Copies the raw annotated asset ID into AssetTag under the same two gates as
        /// SetAnnotatedUser: ShouldImportCustomFields, then a null filter or one that contains
        /// AssetTag.
        /// </summary>
        private void SetAnnotatedAssetID(GooDevice assetSrc, AssetBase assetToImport, bool forceImportCustomFields)
        {
            if (ShouldImportCustomFields(assetSrc, forceImportCustomFields))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.AssetTag.ID))
                    assetToImport.AdditionalData.Add(Asset.DtsFields.AssetTag, assetSrc.AnnotatedAssetId);
            }
        }

        /// <summary>
        /// Copies the device notes into Notes under the same gating as the other annotated fields.
        /// </summary>
        private void SetNotes(GooDevice assetSrc, AssetBase assetToImport, bool forceImportCustomFields)
        {
            if (ShouldImportCustomFields(assetSrc, forceImportCustomFields))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.Notes.ID))
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Notes, assetSrc.Notes);
            }
        }

        /// <summary>
        /// Adds one IP/WAN pair for each non-null entry of LastKnownNetwork, passing each value
        /// through IfNull. Exceptions are logged here so that the rest of FillSpecificData still
        /// runs.
        /// </summary>
        private void SetLastNetworkData(GooDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                if (assetSrc.LastKnownNetwork != null)
                {
                    foreach (LastKnownNetworkData network in assetSrc.LastKnownNetwork)
                    {
                        if (network != null)
                        {
                            assetToImport.AdditionalData.Add(Asset.DtsFields.IP_Address, MqCenUtils.IfNull(network.IpAddress));
                            assetToImport.AdditionalData.Add(Asset.DtsFields.WAN_Address, MqCenUtils.IfNull(network.WanIpAddress));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a newline-separated list of recent user emails from at most the first ten list
        /// entries. Null entries still count toward the ten: with 12 entries where the 2nd is null,
        /// only entries 1 and 3 to 10 give emails, so 9 lines.
        /// </summary>
        string GetRecentUsers(object sourceValue)
        {
            StringBuilder sbUsers = new StringBuilder();

            try
            {
                if (sourceValue != null)
                {
                    // The cast expects the RecentUsers list type. Any other type throws inside the
                    // try, which is logged, and an empty string is returned.
                    IList<RecentUsersData> users = (IList<RecentUsersData>)sourceValue;

                    int i = 0;
                    foreach (RecentUsersData user in users)
                    {
                        if (user != null)
                        {
                            sbUsers.AppendLine(MqCenUtils.IfNull(user.Email));
                        }

                        i++;

                        if (i >= 10)
                            break;
                    }
                }

                MqEventLog.LogInformation($"Returning: {sbUsers}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return sbUsers.ToString();
        }

        private string ConvertStatus(string chromeStatus)
        {
            string retValue = chromeStatus;

            if (chromeStatus == "ACTIVE")
            {

            }
            else if (chromeStatus == Asset.GoogleStatus.DEPROVISIONED)
            {

            }

            return retValue;
        }

        /// <summary>
        /// Uses the same manufacturer rule as SetModelAndManufacturer, but writes the manufacturer
        /// into the Manufacturer column of the given recordset when that column exists. It
        /// registers the untrimmed model name as the model choice and returns the trimmed model.
        /// </summary>
        private string ProcessModel_Old(string model, ADODB.Recordset targetConvertedValues)
        {
            string deviceModel = model.Trim();
            string deviceManufacturer = "";
            try
            {
                if (!String.IsNullOrEmpty(deviceModel) && targetConvertedValues.FieldExistsInRec(Asset.DtsFields.Manufacturer.Name))
                {
                    // The manufacturer is the first space-separated word of the model, so "Brand
                    // X100" gives "Brand".
                    deviceManufacturer = deviceModel.Split(' ')[0];
                    targetConvertedValues.Fields[Asset.DtsFields.Manufacturer.Name].Value = deviceManufacturer;
                }

                ChoiceValue modelValue = new ChoiceValue();
                int modelID = 0;

                Field field = _assetsProject.Fields.GetField(Asset.DtsFields.Manufacturer);

                if (field != null)
                {
                    ChoiceTable manufacturers = field.ChoiceValues;
                    // The choice is inserted before GetID because the ID is then looked up by
                    // name, and it becomes the model's DependentValue.
                    manufacturers.AddChoiceToDB(deviceManufacturer);
                    modelID = manufacturers.GetID(deviceManufacturer);
                }

                field = _assetsProject.Fields.GetField(Asset.DtsFields.Model);

                if (field != null)
                {
                    ChoiceTable models = field.ChoiceValues;
                    modelValue.ID = ChoiceTable.Take_Next_ID;
                    modelValue.Name = model;
                    modelValue.DependentValue = modelID;
                    models.AddChoiceToDB(modelValue);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return deviceModel;
        }

        /// <summary>
        /// Derives the manufacturer from the first word of the trimmed model and writes Model,
        /// Manufacturer and Manufacturer_Discovery. It registers the manufacturer as a choice and
        /// the model as a dependent choice linked to that manufacturer's ID. For "Brand X100" this
        /// gives Model "Brand X100" and Manufacturer "Brand", and the model choice points at
        /// Brand's ID.
        /// </summary>
        private void SetModelAndManufacturer(GooDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                if (!String.IsNullOrEmpty(assetSrc.Model))
                {
                    string deviceModel = assetSrc.Model.Trim();
                    // Split always returns at least one element. A whitespace-only model trims to
                    // empty, so the manufacturer is empty and only Model is written.
                    string deviceManufacturer = deviceModel.Split(' ')[0];

                    assetToImport.AdditionalData.Add(Asset.DtsFields.Model, deviceModel);

                    if (!String.IsNullOrEmpty(deviceManufacturer))
                    {
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Manufacturer, deviceManufacturer);
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Manufacturer_Discovery, deviceManufacturer);

                        // The model choice is given the ID ChoiceTable.Take_Next_ID and the
                        // manufacturer's ID as DependentValue. For that reason the manufacturer
                        // must be inserted and its ID read first.
                        ChoiceValue modelValue = new ChoiceValue();
                        int manufacturerID = 0;

                        Field field = _assetsProject.Fields.GetField(Asset.DtsFields.Manufacturer);

                        if (field != null)
                        {
                            ChoiceTable manufacturers = field.ChoiceValues;
                            manufacturers.AddChoiceToDB(deviceManufacturer);
                            manufacturerID = manufacturers.GetID(deviceManufacturer);

                            // This sits inside the Manufacturer check, so the model choice is
                            // registered only when the Manufacturer field exists in the project.
                            field = _assetsProject.Fields.GetField(Asset.DtsFields.Model);

                            if (field != null)
                            {
                                ChoiceTable models = field.ChoiceValues;
                                modelValue.ID = ChoiceTable.Take_Next_ID;
                                modelValue.Name = deviceModel;
                                modelValue.DependentValue = manufacturerID;
                                models.AddChoiceToDB(modelValue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Trims the OU path and registers it as an Organizational_Unit choice. A null path makes
        /// Trim throw, which is logged, and "" is returned so that FillSpecificData skips the OU.
        /// </summary>
        private string ProcessOU(string ou)
        {
            string retVal = "";
            //Api is being called many times, so we can not log here
            try
            {
                retVal = ou.Trim();
                Field field = _assetsProject.Fields.GetField(Asset.DtsFields.Organizational_Unit);

                if (field != null)
                    field.ChoiceValues.AddChoiceToDB(retVal);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Accepts a device only if every filter passes, in this order: non-empty DeviceId, a valid
        /// OU, a serial past the continuation point, changed since the cutoff, and
        /// ShouldBeSynchronized. Each filter runs only while ret is still true, and infoMessage
        /// keeps the reason for the last rejection, which goes into the log.
        /// </summary>
        public override bool ValidateAdd(GooDevice objectToAdd, ImportProcess<GooDevice, AssetBase, GooDevices> importProcess)
        {
            bool ret = false;
            try
            {
                // Adds a 500 ms pause per device during working time.
                if (_session.IsWorkingTime)
                    Thread.Sleep(500);//.5 sec

                if (objectToAdd != null)
                {
                    GooDevice device = objectToAdd;
                    GoogleDevice gooDevice = new GoogleDevice(device, _importRule, _session);

                    string infoMessage = "";

                    if (String.IsNullOrEmpty(device.DeviceId))
                    {
                        ret = false;
                        infoMessage = " no device id ";
                    }
                    else
                    {
                        ret = gooDevice.IsInValidOU();

                        if (!ret)
                        {
                            infoMessage = " not in a valid OU (OU of the device:" + device.OrgUnitPath + ")";
                        }
                    }

                    // LastImportedItemInDB holds a serial number, the value GetCommonID returns.
                    // Devices whose serial does not sort after it are skipped. With last "B150",
                    // serial "B200" continues and "B100" is skipped. String.CompareTo compares
                    // using the current culture.
                    if (ret && !string.IsNullOrEmpty(importProcess.ImportContinuation.LastImportedItemInDB))
                    {
                        if (device.SerialNumber.CompareTo(importProcess.ImportContinuation.LastImportedItemInDB) > 0)
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            infoMessage = " skipping until past the last imported item ";
                        }
                    }

                    //Import into VIZOR devices only changed since _importOnlyChangedSinc
                    if (ret)
                    {
                        // HasChangedInGoogleSince can rewrite infoMessage through the ref
                        // parameter with its own explanation.
                        ret = HasChangedInGoogleSince(_importOnlyChangedSince, device, ref infoMessage);

                        if (!ret)
                        {
                            infoMessage = " has not changed after the last import on " + _importOnlyChangedSince;
                        }
                    }

                    if (ret)
                    {
                        ret = ShouldBeSynchronized(device);

                        if (!ret)
                        {
                            infoMessage = " should not be synchronized based on the System Query SyncFromGoogle ";
                        }
                    }

                    // This is the short form of the log tail. It is replaced by the details and
                    // the device JSON only when MaxToProcess is below 100 and not 0.
                    string alertInfoMessage = infoMessage + " (Make Max Items To Process <100 to log more details)";

                    if (_importRule.MaxToProcess < MAX_RESULTS_PER_QUERY_PAGE && _importRule.MaxToProcess != 0)
                    {
                        //Only added the new information in Log when the Maximum items to Process is lower than 100
                        alertInfoMessage = "\nDetails: " + infoMessage + ".\nData from Google:" + VNString.JSON_Serialize(device);
                    }

                    // Accepted devices are logged at the Detailed level and rejected ones at the
                    // Basic level.
                    alertInfoMessage = ("\nThe device: " + device.SerialNumber + " will " + (ret ? " " : "NOT") + " be synchronized, " + alertInfoMessage);

                    if (ret)
                        _importRule.Logger.LogInformation(alertInfoMessage, MqEventLog.EventLogLevel.Detailed);
                    else
                        _importRule.Logger.LogInformation(alertInfoMessage, MqEventLog.EventLogLevel.Basic);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns true at the first check that passes: no last sync at all, a last sync at or
        /// after the cutoff, a last active range dated at or after it, a DEPROVISIONED, DELINQUENT
        /// or DISABLED status, or no asset record with this serial. For example, a device whose
        /// last sync is before the cutoff but whose latest active range falls after it passes at
        /// the third check.
        /// </summary>
        private bool HasChangedInGoogleSince(DateTime timestamp, GooDevice device, ref string log)
        {
            bool hasChanged = false;

            // A device with no last-sync value is always treated as changed.
            if (device.LastSyncDateTimeOffset != null)
            {
                DateTime lastSync = MqCenUtils.IfNullDate(device.LastSyncDateTimeOffset);

                if (lastSync >= timestamp)
                {
                    hasChanged = true;
                    log = $"The device: {device.SerialNumber} has a last sync {lastSync} so continuing to check if it should be imported into VIZOR.";
                }
                else
                {
                    hasChanged = false;
                }
            }
            else
            {
                hasChanged = true;
            }

            DateTime lastActiveTime = DateTime.MinValue;
            if (!hasChanged)
            {
                //Check last active time
                if (device.ActiveTimeRanges != null && device.ActiveTimeRanges.Count > 0)
                {
                    // Only the last entry of ActiveTimeRanges is consulted. A null entry leaves
                    // lastActiveTime at MinValue, which fails the comparison unless the cutoff
                    // itself is MinValue.
                    ActiveTimeRangesData activeTime = device.ActiveTimeRanges[device.ActiveTimeRanges.Count - 1];

                    if (activeTime != null)
                    {
                        lastActiveTime = MqCenUtils.IfNullDate(activeTime.Date);
                    }

                    if (lastActiveTime >= timestamp)
                    {
                        hasChanged = true;
                        log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime} so continuing to check if it should be imported into VIZOR.";
                    }
                    else
                    {
                        hasChanged = false;
                    }
                }
            }

            if (!hasChanged)
            {
                // These statuses pass whatever their dates are.
                if (device.Status == Asset.GoogleStatus.DEPROVISIONED || device.Status == "DELINQUENT" || device.Status == "DISABLED")
                {
                    hasChanged = true;
                }
                else
                {
                    // The lookup goes through the session's Assets template project rather than
                    // _assetsProject. A serial with no record passes, so that a stale device that
                    // was never imported is still considered.
                    VNProject assetsProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                    ConditionExpressionCollection conditions = new ConditionExpressionCollection();
                    conditions.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.SerialNumber), device.SerialNumber, true);

                    if (assetsProject.Records.GetID(conditions) == ChoiceTable.ID_NotFound)
                    {
                        log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime}, older than the timestamp [{timestamp} but it does not exist in VIZOR yet so we will continue to checkl and try to import it into VIZOR.";

                        hasChanged = true;
                    }
                }
            }

            if (!hasChanged)
                log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime}, older than the timestamp [{timestamp} so it will NOT be imported into VIZOR.";

            return hasChanged;
        }

        /// <summary>
        /// Produces one "ip, WAN: wan" line for each non-null network entry. A null sourceValue
        /// makes the foreach throw, which is logged, and "" is returned.
        /// </summary>
        string GetLastNetworkData(object sourceValue)
        {
            StringBuilder lastNetworkData = new StringBuilder();

            try
            {
                foreach (LastKnownNetworkData data in (IList<LastKnownNetworkData>)sourceValue)
                {
                    if (data != null)
                    {
                        lastNetworkData.AppendLine(MqCenUtils.IfNull(data.IpAddress) + ", WAN: " + MqCenUtils.IfNull(data.WanIpAddress));
                    }
                }

                MqEventLog.LogInformation($"Returning: {lastNetworkData}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return lastNetworkData.ToString();
        }

        /// <summary>
        /// Lists up to the last 11 active-time entries, newest index first, one "date: N min" line
        /// each.
        /// </summary>
        string GetActiveTimes(object sourceValue)
        {
            StringBuilder sbactiveTimes = new StringBuilder();

            try
            {
                if (sourceValue != null)
                {
                    IList<ActiveTimeRangesData> activeTimes = (IList<ActiveTimeRangesData>)sourceValue;

                    // With 15 entries, i is 15-1-10 = 4 and j runs from 14 down to 4, giving 11
                    // lines. With 5 entries, i is clamped to 0 and all 5 are listed.
                    int i = activeTimes.Count - 1 - 10;
                    if (i < 0)
                        i = 0;

                    for (int j = activeTimes.Count - 1; j >= i; j--)
                    {
                        ActiveTimeRangesData activeTime = activeTimes[j];
                        if (activeTime != null)
                        {
                            // Converts milliseconds to minutes by integer division, so 150000
                            // gives 2 min.
                            sbactiveTimes.AppendLine($"{MqCenUtils.IfNull(activeTime.Date)}: {MqCenUtils.IfNull(activeTime.ActiveTime / 60000)} min");
                        }
                    }
                }

                MqEventLog.LogInformation($"Returning: {sbactiveTimes}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return sbactiveTimes.ToString();
        }

        /// <summary>
        /// Returns true when SyncCustomFields is Yes or the call forces it, and either the field
        /// filter names one of the three annotated fields or no asset record has this device's ID
        /// as ExternalID. An exception is logged and leaves the result false.
        /// </summary>
        private bool ShouldImportCustomFields(GooDevice device, bool forceImportCustomFields)
        {
            bool ret = false;
            try
            {
                if (_importRule.SyncCustomFields == YesNo.Values.Yes || forceImportCustomFields)
                {
                    //if one of the appropiate fields is in the list of fields to import, then return true
                    if (Parameters.OnlyImportTheseFields != null &&
                        (Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.Allocated_To_Person.ID) ||
                        Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.AssetTag.ID) ||
                        Parameters.OnlyImportTheseFields.Contains(Asset.DtsFields.Notes.ID)))
                    {
                        ret = true;
                        return ret;
                    }

                    Field ExternalIDfld = _assetsProject.Fields.GetField(Asset.DtsFields.ExternalID);

                    // FillSpecificData stores DeviceId as ExternalID, so this finds an earlier
                    // import of the same device. If one exists, annotated fields are left alone.
                    if (_assetsProject.Records.GetRecord(ExternalIDfld, device.DeviceId) != null)
                    {
                        // Vizor record already exists so we will not update the custom fields.
                        ret = false;
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Updates the devices that are Deprovisioned in Google to include the text "_DEPROVISIONED" at the end of the AnnotatedAssetId which is the Asset Tag of the device.
        /// 
        /// This keeps a deprovisioned device and another device sharing the same Asset Tag from being merged into a duplicate.
        /// </summary>
        /// <param name="dsGoogleAssets"></param>
        /// <returns></returns>
        private bool UpdateDeprovisionedAssets(DataSet dsGoogleAssets)
        {
            // Edits the rows of the first table in place and returns true only if at least one row
            // changed. The table needs "Status" and "AnnotatedAssetId" columns. A tag "T-1"
            // becomes "T-1_DEPROVISIONED", while empty tags and non-deprovisioned rows are left
            // unchanged.
            bool ret = false;

            if (dsGoogleAssets.Tables.Count > 0)
            {
                foreach (DataRow row in dsGoogleAssets.Tables[0].Rows)
                {
                    VNDataRow vNDataRow = new VNDataRow(row);

                    if (vNDataRow.Get("Status") == Asset.GoogleStatus.DEPROVISIONED)
                    {
                        string AnnotatedAssetId = vNDataRow.Get("AnnotatedAssetId");

                        if (!String.IsNullOrEmpty(AnnotatedAssetId))
                        {
                            AnnotatedAssetId += "_DEPROVISIONED";
                            row["AnnotatedAssetId"] = AnnotatedAssetId;

                            ret = true;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps one device into assetToImport. Each helper catches its own exceptions, so a failure
        /// inside one of them does not reset the result. It returns true only when both arguments
        /// are non-null and no exception reaches the outer catch.
        /// </summary>
        public override bool FillSpecificData(GooDevice assetSrc, AssetBase assetToImport)
        {
            bool ret = false;
            try
            {
                if (assetSrc != null && assetToImport != null)
                {
                    _importRule.Logger.LogInformation("Converting Google device: " + assetSrc.SerialNumber + " into a VZ asset.", MqEventLog.EventLogLevel.Detailed);

                    // The asset type comes from a lookup by model, and any result other than 7180,
                    // 7216 or 7217 is replaced by 7180.
                    assetToImport.AssetType = _session.AssetTypes.AssetModels.GetAssetTypeFromModel(assetSrc.Model);
                    if (assetToImport.AssetType != 7180 && assetToImport.AssetType != 7216 && assetToImport.AssetType != 7217)
                    {
                        assetToImport.AssetType = 7180;
                    }

                    // DeviceId becomes the ExternalID that ShouldImportCustomFields later uses to
                    // detect an existing record.
                    assetToImport.ExternalID = assetSrc.DeviceId;
                    assetToImport.AdditionalData.Add(Asset.DtsFields.ComputerName, assetSrc.DeviceId);//this value has been confirmed to be a unique ID even within the same Google Workspace Account
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Model, assetSrc.Model);

                    // The serial becomes the Name only when no default value is defined for Name,
                    // so a configured default is not overridden.
                    if (!_assetsProject.DefaultValuesGenerator.FieldHasDefinedDefVal(Asset.DtsFields.Name, DtsFieldDefaultValue.Type.Any))
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Name, assetSrc.SerialNumber);

                    assetToImport.AdditionalData.Add(Asset.DtsFields.SerialNumber, assetSrc.SerialNumber);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.SerialNumber_Discovery, assetSrc.SerialNumber);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.OSVersion, assetSrc.OsVersion);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Bios_Firmware_Version, assetSrc.FirmwareVersion);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.MAC_Address, assetSrc.MacAddress);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.System_Version, assetSrc.PlatformVersion);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.IMEI_MEID, assetSrc.Meid);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.OrderNumber, assetSrc.OrderNumber);
                    assetToImport.AdditionalData.Add(Asset.DtsFields.OSName, "Chrome OS");
                    assetToImport.AdditionalData.Add(Asset.DtsFields.ManufactureDate, assetSrc.ManufactureDate);

                    // Passing false means the annotated fields obey SyncCustomFields and the
                    // existence check. Only other callers of FillCustomAnnotatedFields can force
                    // them.
                    FillCustomAnnotatedFields(assetSrc, assetToImport, false);

                    //This device model really have the manufacturer on it. Will calculate the Manufacturer based on the model.
                    SetModelAndManufacturer(assetSrc, assetToImport);


                    SetLastNetworkData(assetSrc, assetToImport);

                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, assetSrc.LastEnrollmentTime);

                    assetToImport.AdditionalData.Add(Asset.DtsFields.Google_Status, assetSrc.Status);

                    string recentUsers = GetRecentUsers(assetSrc.RecentUsers);

                    if (!string.IsNullOrWhiteSpace(recentUsers))
                        assetToImport.AdditionalData.Add(Asset.DtsFields.RecentUsers, recentUsers);

                    if (assetSrc.AutoUpdateExpiration != null)
                    {
                        // AutoUpdateExpiration is in milliseconds, and UnixTimestampToDate is
                        // given seconds, so 1,500,000 becomes 1,500.
                        long epoch = assetSrc.AutoUpdateExpiration.Value;
                        epoch = epoch / 1000;

                        assetToImport.AdditionalData.Add(Asset.DtsFields.AutoUpdatesExpirationDate, VNDate.UnixTimestampToDate(epoch));
                    }

                    // The OU is registered as a choice first, and the original Google path is kept
                    // as the note on the value.
                    string ou = ProcessOU(assetSrc.OrgUnitPath);

                    if (!string.IsNullOrWhiteSpace(ou))
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Organizational_Unit, ou, $"From Google {assetSrc.OrgUnitPath}");

                    // The result is written only when at least one active range produced a line.
                    string activeTimes = GetActiveTimes(assetSrc.ActiveTimeRanges);

                    if (!string.IsNullOrWhiteSpace(activeTimes))
                        assetToImport.AdditionalData.Add(Asset.DtsFields.ActiveTimes, activeTimes);

                    // The last-sync value is stored as the source timestamp, the same value
                    // HasChangedInGoogleSince checks.
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Timestamp, assetSrc.LastSyncDateTimeOffset);

                    ret = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// The ExternalAltID, ExternalLocation and ExternalUser fields always receive the raw
        /// annotated values. The AssetTag, Allocated_To_Person and Notes fields go through the
        /// gated setters.
        /// </summary>
        internal void FillCustomAnnotatedFields(GooDevice assetSrc, AssetBase assetToImport, bool forceImportCustomFields)
        {
            try
            {
                assetToImport.AdditionalData.Add(Asset.DtsFields.ExternalAltID, assetSrc.AnnotatedAssetId);
                assetToImport.AdditionalData.Add(Asset.DtsFields.ExternalLocation, assetSrc.AnnotatedLocation);
                assetToImport.AdditionalData.Add(Asset.DtsFields.ExternalUser, assetSrc.AnnotatedUser);

                SetAnnotatedUser(assetSrc, assetToImport, forceImportCustomFields);
                SetAnnotatedAssetID(assetSrc, assetToImport, forceImportCustomFields);
                SetNotes(assetSrc, assetToImport, forceImportCustomFields);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Starts from true. It applies stored query 100, which the log messages call the Sync From
        /// Google system query, and then the deprovisioned rule, which can override the query's
        /// result.
        /// </summary>
        private bool ShouldBeSynchronized(GooDevice device)
        {
            bool changed = true;

            try
            {
                // A missing query or one without conditions leaves the result true.
                VNQuery query = _assetsProject.Queries.Get(100);
                if (query != null && query.ConditionExpressions.Count > 0)
                {
                    //added this clone method to avoid affecting the Condition Expressions of this object with the condition expressions for the current device we are iterating 
                    //at this moment, so that we will not impact the results of other devices.
                    ConditionExpressionCollection conditionsInSQuery = query.ConditionExpressions.Clone();

                    //added this extra where to make sure we do not include in memory merged records in the similar serial numbers rule validations.
                    SQLStatementBuilder where = new SQLStatementBuilder();
                    where.AddEqualCondition(Asset.DtsFields.SerialNumber, device.SerialNumber);

                    MqEventLog.LogInformation("Conditions: " + conditionsInSQuery.Print());
                    // The query is restricted to records with this device's serial, and any
                    // matching ID passes. A serial with no record at all also yields no IDs, so
                    // with a non-empty query only already recorded devices pass here.
                    int[] ids = _assetsProject.Records.GetIDs_ANDExtraWhere(conditionsInSQuery, 1, where.WhereCondition);
                    if (ids != null && ids.Length > 0)
                    {
                        changed = true;
                        _importRule.Logger.LogInformation("The device: " + device.SerialNumber +
                            " meets the conditions of the query 'System :Sync From Google'. It will be synchronized with VIZOR.", MqEventLog.EventLogLevel.Detailed);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation("The device: " + device.SerialNumber +
                            " does not meet the conditions of the query 'System :Sync From Google'. It will NOT be synchronized with VIZOR.", MqEventLog.EventLogLevel.Basic);
                        changed = false;
                    }
                }

                // A deprovisioned device passes when inactive or deprovisioned items are allowed
                // or a record with its serial exists. Otherwise it is rejected, whatever the query
                // said.
                if (device.Status == Asset.GoogleStatus.DEPROVISIONED)
                {
                    if (Parameters.ImportInactiveOrDeprovisionedItems)
                    {
                        changed = true;
                    }
                    else if (_assetsProject.Records.Exists(_assetsProject.Fields.GetField(Asset.DtsFields.SerialNumber), device.SerialNumber))
                    {
                        changed = true;
                    }
                    else
                    {
                        _importRule.Logger.LogInformation("The device: " + device.SerialNumber + " is DEPROVISIONED in Google and it will not be added to VIZOR.", MqEventLog.EventLogLevel.Basic);
                        changed = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return changed;
        }

        /// <summary>
        /// Fetches the next page when Google returned a page token. It writes the token into the
        /// list request, executes it and hands the new page back through param2. It returns true
        /// only when a new page was fetched without an unauthorized response, and false on the last
        /// page or on failure.
        /// </summary>
        public override bool AfterPageImport(object param1, ref GooDevices param2)
        {
            bool ret = false;
            try
            {
                ChromeosdevicesResource.ListRequest request = (ChromeosdevicesResource.ListRequest)param1;
                GooDevices col_devices = param2;

                string logMessage = "";
                // Check if there are more pages
                if (!string.IsNullOrEmpty(col_devices.NextPageToken))
                {
                    // Set the PageToken in the request to retrieve the next page of results
                    request.PageToken = col_devices.NextPageToken;

                    logMessage += "This is not the last page. There is one or more pages of devices to retrieve from Google.";

                    // The time is captured before the request is sent. It is stored as LastNewTS
                    // only after an authorized fetch, and only when QueryNewEntitiesOnly is set.
                    DateTime newLastTS = DateTime.Now;

                    // Execute the request to fetch the next page of results
                    col_devices = GoogleConnector.ExecuteRequest(request, _importRule, out bool isUnauthorized);

                    param2 = col_devices;

                    if (isUnauthorized)
                    {
                        ret = false;
                    }
                    else
                    {
                        ret = true;

                        if (Parameters.QueryNewEntitiesOnly)
                        {
                            _importRule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastNewTS, newLastTS);
                        }

                        // Adds a 5 s pause between pages during working time.
                        if (this._session.IsWorkingTime)
                            Thread.Sleep(5000);
                    }
                }
                else
                {
                    // Only the local variable is cleared, so param2 still holds the page just
                    // processed.
                    col_devices = null;

                    logMessage += ". This was the last page. There are no more pages to retrieve from Google.";
                }

                logMessage += $"({Parameters.FirstLogHeader})";

                _importRule.Logger.LogInformation(logMessage, MqEventLog.EventLogLevel.Detailed);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// Takes the device list out of the current page. An empty list makes Last() throw, which
        /// is logged, and false is returned even though nextPageToImport was already assigned.
        /// </summary>
        public override bool GetPageToImport(object param1, ref GooDevices param2, ref IList<GooDevice> nextPageToImport)
        {
            bool ret = false;

            try
            {
                GooDevices col_devices = param2;

                if (col_devices != null)
                {
                    nextPageToImport = col_devices.Chromeosdevices;

                    if (nextPageToImport != null)
                    {
                        _importRule.Logger.LogInformation($"GetPageToImport, SN of next page: {nextPageToImport.Last().SerialNumber}", MqEventLog.EventLogLevel.Detailed);

                        ret = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// The serial number is the common ID, the same value ValidateAdd compares with the
        /// continuation's last imported item.
        /// </summary>
        public override string GetCommonID(GooDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }
    }
}
