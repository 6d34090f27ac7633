/*
 * COM-visible entry point that handles one asset: it builds a session from the given application
 * object, then queues that asset's actions for the event type. The queuing call also sets the
 * provisioning status if the actions are complete. Returns true, or false after logging an
 * exception.
 */
using System;
using System.Runtime.InteropServices;
using MqDBTools404;
using MqUtilsNET;
using ADODB;
using MqCenX20;
using MqCenCore;

namespace MqHRITActionExec
{
    [ComVisible(true)]
    public class VNActionMgr
    {
        [ComVisible(true)]
        public bool TriggerExecuteByAsset(CMqDataStore dsAssetsDat, CMqDataStore dsActionsDat, int iAssetID, actionEventType iEventType, IMqCenApp oCenApp)
        {
            try
            {
                MqEventLog.LogInformation("TriggerExecuteByAsset " + iAssetID + " " + iEventType);
                MqCensusSessionCore session = new MqCensusSessionCore(oCenApp);
                var actions = new ExecutableActions(session);
                actions.AddToBeExecutedForAsset_SetProvisioningStatusIfComplete(iAssetID, iEventType);

                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }

        }

    }
}
