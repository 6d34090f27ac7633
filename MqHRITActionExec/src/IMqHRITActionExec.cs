using System.Runtime.InteropServices;
using MqCenCore;
using MqCenX20;
using MqDBTools404;

namespace MqHRITActionExec
{
    /// <summary>
    /// The calls the desktop application makes on the action engine.
    /// </summary>
    [ComVisible(true)]
    public interface IMqHRITActionExec
    {
        void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp);
        void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp);
        void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp);
        void FixAssetRequests(MqCensusSessionCore session);
    }

    /// <summary>
    /// The calls the desktop application makes on the asset manager.
    /// </summary>
    [ComVisible(true)]
    public interface IVNAssetMgr
    {
        bool Fulfill(int iAllocatedAssetID, int iRequestActionID, IMqCenApp cenApp, ref string sMsg);
        int GenerateRequestAction(int iAssetType, int iAssetID, CMqDataStore dsAssetsDat, CMqProject oActionsProj, assetRequestType iRequestType);
    }
}
