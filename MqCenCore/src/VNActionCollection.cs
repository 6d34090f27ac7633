using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Actions of the session's actions project, with their executions.
    /// </summary>
    public class VNActionCollection : IEnumerable<VNAction>
    {
        public const string TBL_ACTION_EXEC = "tblActionExec";
        public const string FLD_ACTION_ID = "nActionID";
        public const string FLD_EXEC_STATUS = "nStatus";
        public const string FLD_EXEC_START = "dExecStart";
        public const string FLD_EXEC_END = "dExecEnd";
        /// <summary>Links of actions to resources (assets and asset types), in the assets database.</summary>
        public const string TBL_ACT_RES = "tblActRes";

        private readonly VNProject _project;
        private readonly List<VNAction> _actions = new List<VNAction>();

        public VNActionCollection(MqCensusSessionCore session)
        {
            _project = session.Projects.Get(VNProject.ProjTemplate.Action);
        }

        public int Count => _actions.Count;

        /// <summary>
        /// Reads the actions meeting the condition (SQL on the actions table a and tblActionExec e;
        /// values @p0, ...) and adds those not loaded yet.
        /// </summary>
        private void Read(string condition, params object[] values)
        {
            string sql = "SELECT a.*, e.[" + FLD_EXEC_STATUS + "], e.[" + FLD_EXEC_START + "], e.[" + FLD_EXEC_END + "] FROM " + MqCenUtils.BracketString(_project.MainDataTable) +
                " a LEFT JOIN [" + TBL_ACTION_EXEC + "] e ON e.[" + FLD_ACTION_ID + "] = a.[" + DtsRecordCollection.FLD_ID + "] WHERE " + condition + " ORDER BY a.[" + DtsRecordCollection.FLD_ID + "]";
            foreach (DataRow row in _project.DataStore(VNDataStore.DataStoreType.Action).ExecuteQuery(sql, values).Tables[0].Rows)
            {
                VNAction action = new VNAction(_project, row);
                if (!Exists(action.ID))
                {
                    _actions.Add(action);
                }
            }
        }

        private void ReadIDs(IEnumerable<int> ids)
        {
            object[] list = ids.Distinct().Cast<object>().ToArray();
            if (list.Length > 0)
            {
                Read(DtsRecordCollection.InParameters("a.[" + DtsRecordCollection.FLD_ID + "]", list.Length, 0), list);
            }
        }

        /// <summary>
        /// Loads the actions (not templates or requests) that are not complete, meeting the condition
        /// when one is given (SQL on the actions table), and the actions they follow.
        /// </summary>
        public void Load(string where)
        {
            if (_project == null)
            {
                MqEventLog.LogWarning("There is no actions project, so there are no actions to load.");
                return;
            }
            Read("a.[" + VNAction.DtsFields.UsageType.Name + "] = @p0 AND (e.[" + FLD_EXEC_STATUS + "] IS NULL OR e.[" + FLD_EXEC_STATUS + "] <> @p1)" +
                (string.IsNullOrWhiteSpace(where) ? "" : " AND (" + where + ")"), (int)VNAction.UsageEnum.Action, (int)ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess);
            ReadIDs(_actions.Where(a => a.PrevAction > 0 && !Exists(a.PrevAction)).Select(a => a.PrevAction));
        }

        /// <summary>
        /// Loads the actions linked to the resource (an asset, or for templates an asset type) in
        /// tblActRes of the assets database.
        /// </summary>
        public void LoadForResource(int resourceID)
        {
            if (_project == null)
            {
                return;
            }
            ReadIDs(ActionIDsOfResource(_project.Session, resourceID));
        }

        internal static int[] ActionIDsOfResource(MqCensusSessionCore session, int resourceID)
        {
            return session.Projects.GetResourcesProject().DataStore(VNDataStore.DataStoreType.Records)
                .Execute_GetIDs("SELECT [nActID] FROM [" + TBL_ACT_RES + "] WHERE [nResID] = @p0", resourceID);
        }

        public bool Exists(int actionID)
        {
            return _actions.Any(a => a.ID == actionID);
        }

        /// <summary>
        /// The loaded action with that ID, null when it isn't loaded.
        /// </summary>
        public VNAction Item(int actionID)
        {
            return _actions.FirstOrDefault(a => a.ID == actionID);
        }

        /// <summary>
        /// Whether every loaded action of the type (MaskAllNonENUMerics: of every type) is complete.
        /// </summary>
        public bool AreAllActionsExecuted(VNAction.ActionTypeEnum type = VNAction.ActionTypeEnum.MaskAllNonENUMerics)
        {
            return _actions.Where(a => type == VNAction.ActionTypeEnum.MaskAllNonENUMerics || a.ActionType == type)
                .All(a => a.ExecStatus == ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess);
        }

        public IEnumerator<VNAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
