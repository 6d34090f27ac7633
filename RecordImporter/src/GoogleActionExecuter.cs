using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using CyneZo;
using static MqCenCore.Asset;
using static MqCenCore.VNProject;

namespace RecordImporter
{
    /// <summary>
    /// Holds one GoogleConnector and one session. The connector supplies the Directory service and
    /// the tenant id, plus the import rule whose ID selects which assets are processed and whose
    /// configuration stores the blocked-action marker.
    /// </summary>
    public class GoogleActionExecuter
    {
        /// <summary>
        /// Supplies DirectoryService, ImportRule (ID, TenantID, ConfigurationItem, DtsRecord),
        /// device lookup by serial number and SyncDevices.
        /// </summary>
        private GoogleConnector _gc;
        private MqCensusSessionCore _session;
        /// <summary>
        /// The AssetsGOOGLE project, resolved once in the constructor;
        /// GetDetailedDescription_BlockedActions counts against it, while other methods fetch the
        /// same project from _session again.
        /// </summary>
        private VNProject _project;

        /// <summary>
        /// Member names are sent to Google as text via ToString: as the action for disable and
        /// reenable, or as the deprovision reason for the other four. Renaming a member changes the
        /// request, so names must keep the API's spelling.
        /// </summary>
        private enum GoogleDeviceAction
        {
            different_model_replacement,
            retiring_device,
            same_model_replacement,
            upgrade_transfer,
            disable,
            reenable
        }

        /// <summary>
        /// Names are passed as the command type string in IssueCommand requests and match the
        /// Directory API's command types; only REBOOT, WIPE_USERS and REMOTE_POWERWASH are issued
        /// here.
        /// </summary>
        private enum CommandType
        {
            COMMAND_TYPE_UNSPECIFIED,
            REBOOT,
            TAKE_A_SCREENSHOT,
            SET_VOLUME,
            WIPE_USERS,
            REMOTE_POWERWASH
        }

        /// <summary>
        /// The session must contain the AssetsGOOGLE project, which is resolved here once.
        /// </summary>
        public GoogleActionExecuter(GoogleConnector gc, MqCensusSessionCore session)
        {
            _gc = gc;
            _session = session;
            _project = _session.Projects.Get(VNProject.ProjTemplate.AssetsGOOGLE);
        }

        /// <summary>
        /// Action value sent with every deprovision request; the specific reason travels separately
        /// in DeprovisionReason.
        /// </summary>
        private const string DEPROVISION = "deprovision";


        /// <summary>
        /// Runs at most 10 batches of up to 10 assets, so one call visits at most 100 assets, and
        /// an asset still holding actions can be picked again in a later batch of the same call. An
        /// exception that escapes aborts the remaining batches and skips SyncDevices, and it is
        /// only logged.
        /// </summary>
        public bool ExecutePendingActions()
        {
            bool needsSync = false;
            List<Asset> assetsToSync = new List<Asset>();
            // MinValue means no asset has needed a sync yet. The first asset that does sets a
            // deadline 10 seconds ahead, and later ones do not push it back.
            DateTime startWaitingTimeToStartSync = DateTime.MinValue;
            int actionsExecCounter = 0;
            try
            {
                // Shared by every asset in this call and passed by reference down to
                // IsAllowedToRun, so its value carries across assets and batches.
                int actionsStillWaitingCounter = 0;

                for (int iLoop = 1; iLoop <= 10; iLoop++)
                {
                    // Rows are re-queried on each pass, so entries removed by successful actions
                    // drop out and newly queued ones can appear; a null or empty result ends the
                    // loop early.
                    List<Asset> assetsToProcess = GetAssetsWithPendingAction(_project, _gc.ImportRule.ID, 10);
                    if (assetsToProcess != null && assetsToProcess.Count > 0)
                    {
                        foreach (Asset asset in assetsToProcess)
                        {
                            needsSync = Execute_MultipleActionsOnAsset(asset, asset.ToDoActions, ref actionsStillWaitingCounter);

                            // Counts assets visited, not individual actions: an asset with three
                            // queued actions adds one.
                            actionsExecCounter++;
                            if (actionsExecCounter == 1 || actionsExecCounter % 10 == 0)
                            { /* each X times (10) write in the log */
                                MqEventLog.LogInformation($"Already executed {actionsExecCounter} pending actions. " + $"Actions to process in loop {iLoop}: {assetsToProcess.Count} ");
                            }

                            if (needsSync)
                            {
                                assetsToSync.Add(asset);
                                if (startWaitingTimeToStartSync == DateTime.MinValue)
                                {
                                    startWaitingTimeToStartSync = DateTime.Now.AddSeconds(10);
                                }
                            }
                        }
                        // Pauses 2 seconds after each non-empty batch before querying again.
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        break;
                    }
                }

                // Waits until 10 seconds have passed since the first asset needing sync was found;
                // if the batches already took longer, the body never runs. The wait goes in 2
                // second steps, so it can overshoot by up to 2 seconds.
                while (DateTime.Now < startWaitingTimeToStartSync)
                {
                    MqEventLog.LogInformation("Waiting for 1 more sec");
                    Thread.Sleep(2000);
                }

                // SyncDevices is called with the collected list even when it is empty, using
                // default ImportProcessParameters.
                ImportProcessParameters iParams = new ImportProcessParameters();
                _gc.SyncDevices(assetsToSync, iParams);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return needsSync;
        }

        private static List<Asset> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID, int maxAssets)
        {
            List<Asset> lstAssets = null;
            SQLStatementBuilder sqlB = new SQLStatementBuilder();
            sqlB.Select(assetsProj.MainDataTable, maxAssets, new string[] { Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name, Asset.DtsFields.ToDoActions.Name, Asset.DtsFields.SerialNumber.Name });
            sqlB.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
            sqlB.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            SQLStatement sqlStatement = sqlB.GetSQL();
            // ORDER BY NEWID() gives a fresh random order on SQL Server, so each call picks an
            // arbitrary subset rather than the same first rows, and assets whose actions keep
            // failing do not always fill the batch.
            sqlStatement.OrderBy = " NEWID() ";

            DataTable dtAssets = assetsProj.Records.Get(sqlStatement);
            if (dtAssets != null && dtAssets.Rows.Count > 0)
            {
                lstAssets = new List<Asset>();
                foreach (DataRow row in dtAssets.Rows)
                {
                    VNDataRow vndr = new VNDataRow(row);
                    Asset asset = new Asset(assetsProj, row);
                    asset.ID = vndr.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = vndr.Get(Asset.DtsFields.ExternalID.Name);
                    asset.ToDoActions = vndr.Get(Asset.DtsFields.ToDoActions.Name);
                    asset.SerialNumber = vndr.Get(Asset.DtsFields.SerialNumber.Name);

                    lstAssets.Add(asset);
                }
                MqEventLog.LogInformation($"Number of devices to process now with pending action (max per cycle {maxAssets}): {lstAssets.Count}");
            }
            return lstAssets;
        }

        /// <summary>
        /// Sends disable or reenable through Chromeosdevices.Action for the asset's ExternalID
        /// under the rule's TenantID. The bool means "remove from the queue". It is true on
        /// success, and also when ShouldRetryAction judges the failure not worth retrying. It is
        /// false on a non-empty response or a retryable exception.
        /// </summary>
        private bool ExecuteSimpleGoogleAction(AssetBase asset, GoogleDeviceAction action, ref string log)
        {
            bool done = false;
            MqEventLog.LogInformation("Executing the action " + action + " on device:" + asset.ExternalID);
            try
            {
                ChromeOsDeviceAction deviceAction = new ChromeOsDeviceAction();
                deviceAction.Action = action.ToString();

                string result = _gc.DirectoryService.Chromeosdevices.Action(deviceAction, _gc.ImportRule.TenantID, asset.ExternalID).Execute();

                // An empty response body counts as success; any text returned is treated as an
                // error message and logged with the device identifiers.
                if (String.IsNullOrEmpty(result))
                {
                    log = "Successfully executed the action " + action + " on device with MITEVIO ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID;
                    MqEventLog.LogInformation(log);
                    done = true;
                }
                else
                {
                    log = "Error executing the action " + action + " on device with MITEVIO ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID + ":\n" + result;
                    MqEventLog.LogError(log);
                }
            }
            catch (Exception ex)
            {
                // ShouldRetryAction fills log in both branches; in the non-retry branch that text
                // is returned to the caller but not written to the event log here.
                if (ShouldRetryAction(asset, action.ToString(), ex.Message, out log))
                {
                    done = false; // to get it back in the list and to retry it
                    MqEventLog.LogError(ex, log);
                }
                else
                {
                    done = true; // do not attempt it anymore.
                }
            }
            return done;
        }


        /// <summary>
        /// Deprovisions by Google device id, using the GoogleDeviceAction member name as
        /// DeprovisionReason. Returns false without touching log when deviceID is null or empty.
        /// Exceptions here are not classified by ShouldRetryAction: they always return false, so
        /// the entry stays queued, and log is replaced by a failure line plus the exception
        /// message.
        /// </summary>
        private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, ref string log)
        {
            bool done = false;
            if (!String.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID + " reason:" + action);

                try
                {
                    ChromeOsDeviceAction deviceAction = new ChromeOsDeviceAction();
                    deviceAction.Action = GoogleActionExecuter.DEPROVISION;
                    deviceAction.DeprovisionReason = action.ToString();

                    string result = _gc.DirectoryService.Chromeosdevices.Action(deviceAction, _gc.ImportRule.TenantID, deviceID).Execute();

                    if (String.IsNullOrEmpty(result))
                    {
                        MqEventLog.LogInformation("Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
                        done = true;
                    }
                    else
                    {
                        MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + result);
                        // On an error response, log becomes Google's response text alone.
                        log = result;
                    }
                }
                catch (Exception ex)
                {
                    log = "Device: " + deviceID + " was NOT deprovisioned in Google. Action was:" + action;
                    MqEventLog.LogError(ex, log);
                    log += "\n" + ex.Message;
                }
            }

            return done;
        }


        /// <summary>
        /// Returns a bool indicating whether the device should have the sync process with Google after it.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="actionsList"></param>
        /// <param name="countBlockedAlreadyAllowed"></param>
        /// <returns></returns>
        private bool Execute_MultipleActionsOnAsset(Asset asset, string actionsList, ref int countBlockedAlreadyAllowed)
        {
            // Becomes true as soon as any one action in the list succeeds, and stays true.
            bool needsSync = false;
            VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.AssetsGOOGLE);
            try
            {
                if (!string.IsNullOrWhiteSpace(actionsList))
                {
                    // Parses the stored multi-choice string. Each entry may be a numeric choice
                    // id, an Asset.Action name or a choice display name, as resolved by
                    // GetAction_ConvertFromActionString.
                    MultiChoiceValues actionValues = new MultiChoiceValues(actionsList);
                    // Iterates over an array copy because successful entries are removed from
                    // actionValues inside the loop.
                    foreach (string actionNameOrID in actionValues.Values.ToArray())
                    {
                        // A fresh FieldValueCollection per action, so each action produces its own
                        // record update.
                        FieldValueCollection fv = assetsProj.FieldValuesToSave();
                        string log = "";
                        if (Execute(asset, actionNameOrID, ref log, ref countBlockedAlreadyAllowed))
                        {
                            // Removal happens only on success; failed entries stay in the stored
                            // list and are retried on later runs.
                            actionValues.Remove(actionNameOrID);
                            MqEventLog.LogInformation("Actions executed and to be removed - " + log);

                            // When the last entry is removed, the literal "<mqnull>" is written
                            // instead of the empty remainder; otherwise the remaining entries are
                            // saved. In both cases the log text goes along with the change as the
                            // third argument.
                            if (String.IsNullOrWhiteSpace(actionValues.GetValue()))
                            {
                                fv.Add(Asset.DtsFields.ToDoActions, "<mqnull>", log);
                            }
                            else
                            {
                                fv.Add(Asset.DtsFields.ToDoActions, actionValues.GetValue(), log);
                            }

                            needsSync = true;
                        }
                        else if (!String.IsNullOrWhiteSpace(log))
                        {
                            // A failure with a message is appended to ActivityLog with a line
                            // break; a failure with an empty log adds no field.
                            fv.Add(Asset.DtsFields.ActivityLog, log + Environment.NewLine, "");
                        }

                        MqEventLog.LogInformation(log);
                        // Update runs after every action, even when fv is empty, so the record
                        // reflects each removal before the next action starts. An exception here
                        // is caught below and ends the remaining actions for this asset.
                        assetsProj.Records.GetRecord(asset.ID, false).Update(fv, false);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("No actions to execute were specified for asset " + asset.ID);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return needsSync;
        }

        /// <summary>
        /// Resolves one list entry to a typed action and runs it. log is reset to empty first, so
        /// each entry's text starts fresh. Returns false when the entry cannot be converted, which
        /// keeps it in the list.
        /// </summary>
        private bool Execute(Asset asset, string actionNameOrID, ref string log, ref int countBlockedAlreadyAllowed)
        {
            bool done = false;
            log = "";
            try
            {
                MqEventLog.LogInformation("The action " + actionNameOrID + " may be executed on device with MITEVIO ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID);

                VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.AssetsGOOGLE);
                GoogleAssetExecutableAction gAction = GetAction_ConvertFromActionString(assetsProj, asset, actionNameOrID, out bool converted);
                if (converted)
                {
                    done = ExecuteAction(gAction, ref log, ref countBlockedAlreadyAllowed);
                }
                else
                {
                    MqEventLog.LogWarning($"Cannot convert the action {actionNameOrID} to execute on device with MITEVIO ID: {asset.ID}" + $", SN:{asset.SerialNumber}, Google ID:{asset.ExternalID}");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogInformation("Cannot execute action " + actionNameOrID + " on device with MITEVIO ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID);
                MqEventLog.LogError(ex);
            }

            return done;
        }


        private GoogleAssetExecutableAction GetAction_ConvertFromActionString(VNProject assetsProj, Asset asset, string actionNameOrID, out bool converted)
        {
            GoogleAssetExecutableAction action = null;
            Asset.Action actionType = 0;
            converted = false;
            int actionType_Id = 0;

            try
            {
                MqEventLog.LogInformation($"Converting the action string '{actionNameOrID}' ");

                actionType_Id = actionNameOrID.IfNullL();

                if (actionType_Id == 0)
                {
                    //1. Try to convert into an assetaction first
                    try
                    {
                        actionType = (Asset.Action)Enum.Parse(typeof(Asset.Action), actionNameOrID, true);
                        converted = true;
                    }
                    catch (Exception)
                    {
                        MqEventLog.LogInformation($"Cannot convert the action '{actionNameOrID}' to a valid asset action ENUM. Trying from the choice table.");
                    }

                    // converted is set true here whatever the lookup returns; the zero check below
                    // is what rejects a lookup that produced 0.
                    if (!converted)
                    {
                        //2. Try to convert to choice id
                        actionType_Id = assetsProj.Fields.GetField(Asset.DtsFields.ToDoActions).ConvertToChoiceIDIfNeeded(actionNameOrID).IfNullL();
                        MqEventLog.LogInformation($"Converted the action '{actionNameOrID}' to a action id {actionType_Id}.");
                        actionType = (Asset.Action)actionType_Id;
                        converted = true;
                    }
                }
                else
                {
                    actionType = (Asset.Action)actionType_Id;
                    converted = true;
                }

                if (actionType == 0)
                {
                    converted = false;
                }
                else
                {
                    action = new GoogleAssetExecutableAction(asset, actionType);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogWarning($"Cannot convert the action {actionNameOrID} to a valid asset action (actionID {actionType_Id})");
                MqEventLog.LogError(ex);
            }
            return action;
        }



        /// <summary>
        /// Checks the import rule's permission first; a blocked action returns false and stays
        /// queued after OnActionNotAllowed adds to log. An allowed action fetches the device from
        /// Google by serial number, and a device Google does not know returns true, so the entry is
        /// dropped. An already-reached state, or a deprovisioned device that cannot accept the
        /// action, also returns true, which removes the entry and marks the asset for sync.
        /// </summary>
        private bool ExecuteAction(GoogleAssetExecutableAction gAction, ref string log, ref int countBlockedAlreadyAllowed)
        {
            bool done = false;
            try
            {
                if (gAction.IsAllowedToRun(_gc.ImportRule, ref countBlockedAlreadyAllowed))
                {
                    log += $" The action {gAction.ActionType} is allowed and will be executed on device with MITEVIO ID: {gAction.Asset.ID}, SN: {gAction.Asset.SerialNumber}";

                    // The second out value is discarded; only whether the device exists and its
                    // Status matter here.
                    ChromeOsDevice devExisting = _gc.GetBasicDeviceFromGoogle(gAction.Asset.SerialNumber, out bool _);
                    if (devExisting != null)
                    {
                        switch (gAction.ActionType)
                        {
                            // The replacement and transfer reasons go straight to deprovisioning
                            // without checking Status first.
                            case Asset.Action.different_model_replacement:
                                done = DeprovisionDevice(gAction.Asset.ExternalID, GoogleDeviceAction.different_model_replacement, ref log);
                                break;

                            // Retiring skips the call when Google already reports the device as
                            // deprovisioned.
                            case Asset.Action.retiring_device:
                                if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is already Deprovisioned. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = DeprovisionDevice(gAction.Asset.ExternalID, GoogleDeviceAction.retiring_device, ref log);
                                }
                                break;

                            case Asset.Action.same_model_replacement:
                                done = DeprovisionDevice(gAction.Asset.ExternalID, GoogleDeviceAction.same_model_replacement, ref log);
                                break;

                            case Asset.Action.upgrade_transfer:
                                done = DeprovisionDevice(gAction.Asset.ExternalID, GoogleDeviceAction.upgrade_transfer, ref log);
                                break;

                            // Disable is skipped when the device is already DISABLED or is
                            // deprovisioned; otherwise the simple action is sent.
                            case Asset.Action.disable:
                                if (devExisting.Status == "DISABLED")
                                {
                                    log += " the device is already disabled. Removing the action. ";
                                    done = true;
                                }
                                else if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is Deprovisioned and it cannot be disabled. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = ExecuteSimpleGoogleAction(gAction.Asset, GoogleDeviceAction.disable, ref log);
                                }
                                break;

                            case Asset.Action.reenable:
                                // The device is fetched a second time before its status is
                                // checked.
                                devExisting = _gc.GetBasicDeviceFromGoogle(gAction.Asset.SerialNumber, out bool _2);
                                if (devExisting.Status == "ACTIVE")
                                {
                                    log += " the device is already active. Removing the action to reenable. ";
                                    done = true;
                                }
                                else if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is Deprovisioned and it cannot be enabled. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = ExecuteSimpleGoogleAction(gAction.Asset, GoogleDeviceAction.reenable, ref log);
                                }
                                break;


                            // The three command cases share one guard: a deprovisioned device
                            // drops the action, and any other device gets an IssueCommand with the
                            // matching CommandType, whose out log replaces the text gathered so
                            // far.
                            case Asset.Action.remote_powerwash:
                                if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is Deprovisioned and it cannot be powerwashed. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = IssueCommand(gAction.Asset, CommandType.REMOTE_POWERWASH, out log);
                                }
                                break;

                            case Asset.Action.wipe_users:
                                if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is Deprovisioned and it cannot wipe users. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = IssueCommand(gAction.Asset, CommandType.WIPE_USERS, out log);
                                }
                                break;

                            case Asset.Action.reboot:
                                if (devExisting.Status == Asset.GoogleStatus.DEPROVISIONED)
                                {
                                    log += " the device is Deprovisioned and it cannot reboot. Removing the action. ";
                                    done = true;
                                }
                                else
                                {
                                    done = IssueCommand(gAction.Asset, CommandType.REBOOT, out log);
                                }
                                break;


                            // An Asset.Action with no branch here, including a cast id that
                            // matches no case, leaves done false, so the entry stays queued.
                            default:
                                MqEventLog.LogInformation("Could not find a valid action to execute for device with MITEVIO ID: " + gAction.Asset.ID + ", SN:" + gAction.Asset.SerialNumber + ", Google ID:" + gAction.Asset.ExternalID + ". Action specified was:" + gAction.ActionType);
                                break;
                        }
                    }
                    else
                    {
                        log += " the device does not exist in Google and the action cannot be executed. Removing the action. ";
                        done = true;
                    }


                    MqEventLog.LogInformation(
                        $"The result of executing the action {gAction.ActionType} on device with MITEVIO ID: {gAction.Asset.ID}"
                        + $", SN:{gAction.Asset.SerialNumber}, Google ID:{gAction.Asset.ExternalID} was {log}");
                }
                else
                {
                    // Passes the shared counter by value. log gains the "not allowed" text, which
                    // the caller then writes to ActivityLog.
                    OnActionNotAllowed(gAction, countBlockedAlreadyAllowed, ref log);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return done;
        }

        /// <summary>
        /// Issues a Directory API device command for the asset's ExternalID. Success requires a
        /// response with a positive CommandId; a null response or an id of zero returns false and
        /// stays queued. An empty ExternalID returns false with an empty log, so nothing is added
        /// to ActivityLog. Exceptions go through ShouldRetryAction as in ExecuteSimpleGoogleAction.
        /// </summary>
        private bool IssueCommand(AssetBase asset, CommandType command, out string log)
        {
            bool done = false;
            log = "";
            if (!String.IsNullOrEmpty(asset.ExternalID))
            {
                MqEventLog.LogInformation("Device:" + asset.ExternalID);

                try
                {
                    DirectoryChromeosdevicesIssueCommandRequest req = new DirectoryChromeosdevicesIssueCommandRequest();
                    req.CommandType = command.ToString();

                    var result = _gc.DirectoryService.Customer.Devices.Chromeos.IssueCommand(req, _gc.ImportRule.TenantID, asset.ExternalID).Execute();

                    if (result != null && result.CommandId > 0L)
                    {
                        log = "Successfully executed the command " + command + " on device with MITEVIO ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID + ". Google returned a command id:" + result.CommandId;
                        MqEventLog.LogInformation(log);
                        done = true;
                    }
                    else
                    {
                        log = "Error executing the command " + command + " on device with MITEVIO ID:" + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID;
                        MqEventLog.LogError(log);
                    }
                }
                catch (Exception ex)
                {
                    if (ShouldRetryAction(asset, command.ToString(), ex.Message, out log))
                    {
                        done = false; // to get it back in the list and to retry it
                        MqEventLog.LogError(ex, log);
                    }
                    else
                    {
                        done = true; // do not attempt it anymore.
                    }

                }
            }
            return done;
        }


        /// <summary>
        /// Decides from the message returned by Google whether the action should be retried.
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="action"></param>
        /// <param name="messageFromGoogle"></param>
        /// <param name="log"></param>
        /// <returns>return true if the action should be retried, false otherwise</returns>
        private bool ShouldRetryAction(AssetBase asset, string action, string messageFromGoogle, out string log)
        {
            bool retry = true;
            bool unknownError = true;

            log = "Device with MITEVIO ID: " + asset.ID + ", SN:" + asset.SerialNumber + ", Google ID:" + asset.ExternalID;

            try
            {
                if (messageFromGoogle.IndexOf("Illegal device state transition", StringComparison.CurrentCultureIgnoreCase) > 0)
                {
                    log += " seems to be already in the requested state [" + action + "] in Google. ";

                    log += "\n" + messageFromGoogle;

                    retry = false;
                    unknownError = false;
                }

                if (messageFromGoogle.IndexOf("still pending", StringComparison.CurrentCultureIgnoreCase) > 0)
                {
                    log += " has pending commands and cannot execute [" + action + "] ";
                    retry = false;
                    unknownError = false;
                }

                if (messageFromGoogle.IndexOf("quota exceeded", StringComparison.CurrentCultureIgnoreCase) > 0)
                {
                    log += " got QUOTA EXCEEDED when executing the action [" + action + "] ";
                    retry = true;
                    unknownError = false;
                }

                if (unknownError)
                {
                    log += ". Failed to execute the action [" + action + "] ";
                    MqEventLog.LogError(log);
                }

                // Whatever branch ran, the log ends with a VNString.Left(…, 100) slice of the
                // message; for illegal transitions the full message was already added above.
                log += "\n" + VNString.Left(messageFromGoogle, 100);
            }
            catch (Exception ex)
            {
                // If anything throws, retry keeps its current value, which is true unless a match
                // was already found.
                MqEventLog.LogError(ex);
            }
            return retry;
        }



        public void ExecutePendingActionsForAsset(Asset asset)
        {
            try
            {
                VNProject assetsProj = _session.Projects.Get(VNProject.ProjTemplate.AssetsGOOGLE);
                if (asset != null)
                {
                    int actionsStillWaitingCounter = 0;
                    Execute_MultipleActionsOnAsset(asset, asset.DtsRecAsset.GetFieldValueS(Asset.DtsFields.ToDoActions), ref actionsStillWaitingCounter);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        public static int CountAssetsWithPendingAction(VNProject assetsProj, Asset.Action actionType)
        {
            int countReturned = 0;
            try
            {
                SQLStatementBuilder sqlB = new SQLStatementBuilder();
                sqlB.Select(Asset.DtsFields.ID.Name, assetsProj.MainDataTable);
                sqlB.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
                sqlB.AddINCondition(Asset.DtsFields.ToDoActions.Name, GetValidValuesForAction(actionType, assetsProj));
                SQLStatement sqlStatementCount = sqlB.GetSQL();
                // GetCountSQL turns the ID select into a count query; the scalar comes back
                // through IfNullL.
                sqlStatementCount = sqlStatementCount.GetCountSQL();
                countReturned = assetsProj.ExecuteScalar(sqlStatementCount.GetSQL()).IfNullL();
                MqEventLog.LogInformation($"Number of assets with pending action {actionType}: {countReturned}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return countReturned;
        }

        /// <summary>
        /// Builds the forms an entry for actionType may be stored as: its numeric id, its enum
        /// name, and its choice-table display name when the table has one. Example: for reboot the
        /// set is the id as text, "reboot", and the display name if present.
        /// </summary>
        private static IEnumerable<string> GetValidValuesForAction(Asset.Action actionType, VNProject assetsProj)
        {
            string[] validValues = null;
            string otherName = assetsProj.Fields.GetField(Asset.DtsFields.ToDoActions).ChoiceValues.GetName((int)actionType);
            if (String.IsNullOrEmpty(otherName))
            {
                validValues = new string[] { ((int)actionType).ToString(), actionType.ToString() };
            }
            else
            {
                validValues = new string[] { ((int)actionType).ToString(), actionType.ToString(), otherName };
            }
            return validValues;
        }

        /// <summary>
        /// Creates the folder ExecutePendingActions inside the GSuite folder of the default root.
        /// Nothing is created if GSuite does not exist, and repeated calls leave an existing folder
        /// as it is.
        /// </summary>
        public static void DisableExecutePendingActionsFromWeb()
        {
            try
            {
                string gsuiteDir = Path.Combine(BRAVOVIOInstallationPaths.DefaultVDRootFolder(), "GSuite");
                if (Directory.Exists(gsuiteDir))
                {
                    string disablingDir = Path.Combine(gsuiteDir, "ExecutePendingActions");
                    if (!Directory.Exists(disablingDir))
                    {
                        Directory.CreateDirectory(disablingDir);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Checks each type from ListPotentiallyDamaging against a fixed limit of 15; a failure
        /// while listing the types is logged.
        /// </summary>
        public static void WarnIfTooManyRisky(VNProject assetsProj)
        {
            try
            {
                foreach (Asset.Action actionType in AssetSimpleExecutableAction.ListPotentiallyDamaging())
                {
                    WarnIfTooMany_ForActionType(assetsProj, actionType, 15);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// Raises a ticket only when the count is strictly above the limit: with 15, sixteen
        /// pending actions warn and fifteen do not. Nothing records that a ticket was sent, so each
        /// call over the limit submits another. Returns whether the limit was exceeded; if the
        /// ticket submission fails, that is logged and the method still returns true.
        /// </summary>
        private static bool WarnIfTooMany_ForActionType(VNProject assetsProj, Asset.Action actionType, int maxActionsBeforeWarning)
        {
            string summary = $"Checking if there's many external actions of type {actionType} to execute on Google assets.";
            bool tooMany = false;
            try
            {
                int countActionsBlocked = GoogleActionExecuter.CountAssetsWithPendingAction(assetsProj, actionType);
                if (countActionsBlocked > maxActionsBeforeWarning)
                {
                    summary += $" Too many actions of type {actionType}: {countActionsBlocked}";
                    tooMany = true;
                }
                if (tooMany)
                {
                    VZClientVNS vzc = new VZClientVNS();
                    vzc.SubmitTicket(assetsProj.Session.PublicURL()
                        , $"Potentially Many External Actions: Google Assets (type {actionType}: {countActionsBlocked})"
                        , summary + "<Local Computer Info>"
                        , VZClientVNS.Category.ActionsOnAssets
                        , VZClientVNS.Subcategory.ManyPotentialDamaging);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return tooMany;
        }

        /// <summary>
        /// Executes actions that notify Admins that there may be many Blocked Actions accumulating without execution.
        /// </summary>
        /// <param name="gAction"></param>
        /// <param name="countBlockedAlreadyAllowed"></param>
        /// <param name="log"></param>
        private void OnActionNotAllowed(GoogleAssetExecutableAction gAction, int countBlockedAlreadyAllowed, ref string log)
        {
            try
            {
                string summary = $"External Actions for Google Assets were Blocked (type {gAction.ActionType})";
                log += $" The action {gAction.ActionType} was NOT allowed and will NOT be executed on device with MITEVIO ID: {gAction.Asset.ID}, SN: {gAction.Asset.SerialNumber}";

                if (_gc.ImportRule.ConfigurationItem.BlockAfter != -5)
                {
                    //1. Update Subscription to not show this message again
                    _gc.ImportRule.ConfigurationItem.BlockAfter = -5;
                    _gc.ImportRule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.BlockAfter, _gc.ImportRule.ConfigurationItem.BlockAfter, summary);

                    //2. Open warning project
                    VNProject projInformation = _session.Projects.Get(ProjTemplate.ActionsForGoogleAssetsWarning);
                    // The notification carries the import rule's ID as context record and the
                    // per-type counts as description, and asks for both an email and a ticket.
                    SystemNotification notification = new SystemNotification(_project.Session);
                    FieldValueCollection fv = projInformation.FieldValuesToSave();
                    string detailedDescription = GetDetailedDescription_BlockedActions(countBlockedAlreadyAllowed);
                    fv.Add(ConfigurationItem.DtsFields.Information, detailedDescription, "");

                    SystemNotification.SystemNotificationParams snp = new SystemNotification.SystemNotificationParams()
                    {
                        Category = VZClientVNS.Category.ActionsOnAssets,
                        Subcategory = VZClientVNS.Subcategory.ManyPotentialDamaging,
                        ContextProject = projInformation,
                        ContextDtsRecordID = _gc.ImportRule.ID,
                        FieldValues = fv,
                        Description = detailedDescription,
                        Summary = summary,
                        EmailTemplateID = 24,
                        SendEmailAndTicket = true
                    };

                    notification.Send(snp);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// Lists one line per potentially damaging type with at least one pending entry, such as
        /// "\n 3 external actions of type &lt;type&gt;" when three are queued. Returns an empty
        /// string when none are queued, or whatever was built before a failure.
        /// </summary>
        private string GetDetailedDescription_BlockedActions(int countBlockedAlreadyAllowed)
        {
            string information = "";
            try
            {
                foreach (Asset.Action actionType in AssetSimpleExecutableAction.ListPotentiallyDamaging())
                {
                    int count = CountAssetsWithPendingAction(_project, actionType);
                    if (count > 0)
                    {
                        information += $"\n {count} external actions of type {actionType}";
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return information;
        }


    }

}
