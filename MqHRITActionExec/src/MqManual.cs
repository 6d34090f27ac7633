using System;
using CyneZo;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// Manual actions: a person carries them out and marks them Done (the action's State); until
    /// then the action waits in progress.
    /// </summary>
    class MqManual
    {
        /// <summary>
        /// The log modes log the action and complete it; the executing modes make it wait for the
        /// person (in progress). The result of the last save, false when nothing was saved.
        /// </summary>
        public bool HandleStartManualAction(IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, CMqProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool okay = false;
                actTemp.ExecStart = DateTime.Now;
                if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - Manual action would have waited for the employee " + actTemp.EmployeeID + "'s task to be done");
                    actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                    actTemp.ExecEnd = DateTime.Now;
                    okay = actTemp.Save(actionsDB);
                }
                if (execMode == ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.InProgress;
                    okay = actTemp.Save(actionsDB);
                }
                return okay;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Completes the action once its record is marked Done; true when there was nothing to save.
        /// </summary>
        public bool HandleActionUpdated(VNAction actTemp, VNDataStore actionsDB, VNProject actionsProject)
        {
            try
            {
                if (actionsProject.Records.GetRecord(actTemp.ID, false).GetFieldValueL(VNAction.DtsFields.State) != (int)VNAction.StateEnum.Done)
                {
                    return true;
                }
                actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                actTemp.ExecEnd = DateTime.Now;
                return actTemp.Save(actionsDB.MQDataStore);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }
    }
}
