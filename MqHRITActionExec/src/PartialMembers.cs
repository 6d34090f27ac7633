/*
 * Declares the session field of the UserAssets, MqApproval and VNAssetMgr partial classes and
 * MqApproval's actions project field. It also gives MqApproval a step that makes an employee
 * Active.
 */
using System;
using MqCenCore;
using MqCenX20;
using MqUtilsNET;

namespace MqHRITActionExec
{
    internal partial class UserAssets
    {
        private MqCensusSessionCore _session;
    }

    internal partial class MqApproval
    {
        private MqCensusSessionCore _session;
        private VNProject _actionsProject;

        /// <summary>
        /// Makes the employee's status Active once his hiring is approved; false when that failed.
        /// </summary>
        private bool SetEmployeeActive(int employeeID, IMqCenApp cenApp)
        {
            try
            {
                MqEventLog.LogInformation("The employee " + employeeID + " becomes active.");
                // The result is UpdateField's own. Any exception is logged and turned into false,
                // so callers see one failure value.
                return new UserAccount(_session, employeeID).DtsRecUser.UpdateField(UserAccount.DtsFields.Status, (int)UserAccount.UserAccountStatus.Active);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }

    public partial class VNAssetMgr
    {
        private MqCensusSessionCore _session;
    }
}
