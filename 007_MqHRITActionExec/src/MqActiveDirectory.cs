using System;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// Directory tasks (ADTask actions: Constants.ACTION_TASK_...) for an employee's account. The
    /// directory server is not part of this program: the executing modes hand it the task through
    /// the event log, where its agent reads them; the log modes only log.
    /// </summary>
    class MqActiveDirectory
    {
        public bool HandleADTask(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                actTemp.ExecStart = DateTime.Now;
                string task = "directory task " + actTemp.ADTask + " for the employee " + actTemp.EmployeeID;
                if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - the " + task + " would have been sent to the directory server");
                }
                if (execMode == ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    MqEventLog.LogInformation("Action " + actTemp.ID + ": the " + task + " is sent to the directory server", MqEventLog.EventLogLevel.Always);
                }
                actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                actTemp.ExecEnd = DateTime.Now;
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }
    }
}
