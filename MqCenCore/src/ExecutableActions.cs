using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The events that actions are defined for, as the desktop application passes them; the values
    /// are those of MqCenCore.VNAction.EventTypeEnum.
    /// </summary>
    public enum actionEventType
    {
        provisioning = 1,
        deprovisioning = 2,
        hiring = 3,
        termination = 4,
        requestForAsset = 5
    }

    /// <summary>
    /// Queues the actions defined for an event: the templates of the actions project for that event
    /// are copied into actions for the employee, or for the asset (templates linked to its asset type
    /// in tblActRes, the copies linked to the asset). An employee or asset gets the actions of an
    /// event once.
    /// </summary>
    public class ExecutableActions
    {
        /// <summary>
        /// How actions are executed (the setting MqActionsMode). The handlers name the modes in
        /// their own words, which share the values: executing only, logging only, or both.
        /// </summary>
        public enum ExecuteMode
        {
            None = 0,
            Actions = 1, Manual = 1, UpdateOnly = 1,
            LogOnly = 2, Logging = 2, LogMode = 2,
            LogEvenIfDisabled = 3, Both = 3, UpdateAndLog = 3
        }

        private readonly MqCensusSessionCore _session;

        public ExecutableActions(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNProject Actions => _session.Projects.Get(VNProject.ProjTemplate.Action);

        private static string Col(DeclaredDtsField field)
        {
            return "[" + field.Name + "]";
        }

        private int[] Select(string condition, params object[] values)
        {
            return Actions.DataStore(VNDataStore.DataStoreType.Action).Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(Actions.MainDataTable) +
                " WHERE " + condition + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]", values);
        }

        private int[] Templates(int eventType)
        {
            return Select(Col(VNAction.DtsFields.UsageType) + " = @p0 AND " + Col(VNAction.DtsFields.EventType) + " = @p1", (int)VNAction.UsageEnum.Template, eventType);
        }

        /// <summary>
        /// Copies the templates into actions of the employee that can start now, each following the
        /// copy of the template it followed; the new actions' IDs.
        /// </summary>
        private List<int> CopyTemplates(IEnumerable<int> templateIDs, int employeeID)
        {
            VNProject actions = Actions;
            DtsRecordTemplate copier = new DtsRecordTemplate(actions);
            Dictionary<int, int> copies = new Dictionary<int, int>();
            foreach (int templateID in templateIDs)
            {
                FieldValueCollection values = actions.FieldValuesToSave();
                values.Add(VNAction.DtsFields.UsageType, (int)VNAction.UsageEnum.Action);
                values.Add(VNAction.DtsFields.EmployeeID, employeeID);
                values.Add(VNAction.DtsFields.EarliestStartDate, DateTime.Now);
                int id = copier.CreateRecord(templateID, values);
                if (id > 0)
                {
                    copies[templateID] = id;
                }
            }
            foreach (KeyValuePair<int, int> copy in copies)
            {
                DtsRecord action = new DtsRecord(_session, actions, copy.Value);
                int prev = action.GetFieldValueL(VNAction.DtsFields.PrevAction);
                if (prev > 0)
                {
                    action.UpdateField(VNAction.DtsFields.PrevAction, copies.TryGetValue(prev, out int prevCopy) ? prevCopy : 0);
                }
            }
            return copies.Values.ToList();
        }

        /// <summary>
        /// Queues the actions of the event for the employee (templates not linked to an asset type).
        /// </summary>
        public bool AddToBeExecutedForUser(int employeeID, VNAction.EventTypeEnum eventType)
        {
            try
            {
                if (Select(Col(VNAction.DtsFields.UsageType) + " = @p0 AND " + Col(VNAction.DtsFields.EmployeeID) + " = @p1 AND " + Col(VNAction.DtsFields.EventType) + " = @p2",
                    (int)VNAction.UsageEnum.Action, employeeID, (int)eventType).Length > 0)
                {
                    MqEventLog.LogInformation("The " + eventType + " actions of the employee " + employeeID + " are queued already.");
                    return true;
                }
                int[] templates = Templates((int)eventType);
                VNProject assets = _session.Projects.GetResourcesProject();
                int[] forAssetTypes = templates.Length == 0 || assets == null ? new int[0] : assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs(
                    "SELECT [nActID] FROM [" + VNActionCollection.TBL_ACT_RES + "] WHERE " + DtsRecordCollection.InParameters("[nActID]", templates.Length, 0), templates.Cast<object>().ToArray());
                List<int> queued = CopyTemplates(templates.Except(forAssetTypes), employeeID);
                MqEventLog.LogInformation("Queued the " + eventType + " actions " + string.Join(", ", queued) + " for the employee " + employeeID);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        public bool AddToBeExecutedForUser(int employeeID, actionEventType eventType)
        {
            return AddToBeExecutedForUser(employeeID, (VNAction.EventTypeEnum)eventType);
        }

        /// <summary>
        /// Queues the actions of the event for the asset, then sets its provisioning status: the
        /// status for the event once its actions are complete (at once when it has none), else that
        /// of the event in progress.
        /// </summary>
        public bool AddToBeExecutedForAsset_SetProvisioningStatusIfComplete(int assetID, actionEventType eventType)
        {
            bool leaving = eventType == actionEventType.deprovisioning || eventType == actionEventType.termination;
            return AddToBeExecutedForAsset_SetProvisioningStatusIfComplete(assetID, leaving ? Asset.ProvisioningStatus.Deprovisioned : Asset.ProvisioningStatus.Provisioned, eventType);
        }

        /// <summary>
        /// As above, with the status the asset gets once its actions are complete.
        /// </summary>
        public bool AddToBeExecutedForAsset_SetProvisioningStatusIfComplete(int assetID, Asset.ProvisioningStatus statusIfComplete, actionEventType eventType)
        {
            try
            {
                Asset asset = _session.AssetCollection.GetAsset(assetID);
                if (asset == null)
                {
                    MqEventLog.LogWarning("There is no asset " + assetID + " to queue " + eventType + " actions for.");
                    return false;
                }
                VNDataStore assetsDS = asset.Project.DataStore(VNDataStore.DataStoreType.Records);
                int[] linked = VNActionCollection.ActionIDsOfResource(_session, assetID);
                if (linked.Length == 0 || Select(Col(VNAction.DtsFields.EventType) + " = @p0 AND " + DtsRecordCollection.InParameters("[" + DtsRecordCollection.FLD_ID + "]", linked.Length, 1),
                    new object[] { (int)eventType }.Concat(linked.Cast<object>()).ToArray()).Length == 0)
                {
                    int[] templates = Templates((int)eventType).Intersect(VNActionCollection.ActionIDsOfResource(_session, asset.AssetType)).ToArray();
                    foreach (int actionID in CopyTemplates(templates, asset.AllocatedToPerson))
                    {
                        assetsDS.ExecuteNonQuery("INSERT INTO [" + VNActionCollection.TBL_ACT_RES + "] ([nActID], [nResID]) VALUES (@p0, @p1)", -1, actionID, assetID);
                    }
                    MqEventLog.LogInformation("Queued " + templates.Length + " " + eventType + " actions for the asset " + assetID);
                }
                bool leaving = eventType == actionEventType.deprovisioning || eventType == actionEventType.termination;
                return asset.SetProvisioningStatus(asset.Actions.AreAllActionsExecuted() ? statusIfComplete
                    : leaving ? Asset.ProvisioningStatus.Deprovisioning : Asset.ProvisioningStatus.Provisioning);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}
