using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A request for an asset: a record of the requests project (usage type PAM, action type
    /// Request) for the asset specified in the request asset (Asset_Request_ID), allocated to the
    /// employee once approved. Its Status is the approval step it waits for, then how it is met.
    /// </summary>
    public class RequestAction
    {
        /// <summary>
        /// The approval and assignment steps (Status) a new request waits in.
        /// </summary>
        public static readonly int[] WaitingSteps = { 14, 15, 16, 20 };

        private readonly VNProject _requestsProject;

        /// <summary>
        /// The request with that ID in the requests project; the actions project is where its
        /// approvals are marked (see ChangeStatusIfWaiting).
        /// </summary>
        public RequestAction(VNProject actionsProject, VNProject requestsProject, int id)
        {
            _requestsProject = requestsProject;
            ID = id;
        }

        public int ID { get; }
        public int Status { get; private set; }
        public int State { get; private set; }
        public int RequestedAssetTypeID { get; private set; }
        public int AssetSpecificationID { get; private set; }
        public int EmployeeID { get; private set; }
        public int Submitter { get; private set; }

        private DtsRecord Record => new DtsRecord(_requestsProject.Session, _requestsProject, ID);

        public void Load()
        {
            DtsRecord record = Record;
            Status = record.GetFieldValueL(VNAction.DtsFields.Status);
            State = record.GetFieldValueL(VNAction.DtsFields.State);
            RequestedAssetTypeID = record.GetFieldValueL(VNAction.DtsFields.RequestedAssetType);
            AssetSpecificationID = record.GetFieldValueL(VNAction.DtsFields.Asset_Request_ID);
            EmployeeID = record.GetFieldValueL(VNAction.DtsFields.EmployeeID);
            Submitter = record.GetFieldValueL(VNAction.DtsFields.Submitter);
        }

        /// <summary>
        /// The step a request goes to once approved, by its asset type's allocation rule; 0 for none.
        /// </summary>
        public static int AllocationStatus(AssetType.RequestAllocationRuleType rule)
        {
            switch (rule)
            {
                case AssetType.RequestAllocationRuleType.RequestApproved:
                    return (int)VNAction.StatusEnum.Ałocate_Requested_Asset;
                case AssetType.RequestAllocationRuleType.FollowApproval:
                    return (int)VNAction.StatusEnum.Auto_Generate_Asset;
                case AssetType.RequestAllocationRuleType.OtherActions:
                    return (int)VNAction.StatusEnum.Manually_Process_Request;
            }
            return 0;
        }

        /// <summary>
        /// A request waiting in an approval or assignment step that its approvers have marked Done
        /// (State, read again from the actions project) goes on to the step its asset type's
        /// allocation rule gives.
        /// </summary>
        public bool ChangeStatusIfWaiting(VNProject actionsProject)
        {
            DtsRecord record = new DtsRecord(actionsProject.Session, actionsProject, ID);
            State = record.GetFieldValueL(VNAction.DtsFields.State);
            if (!WaitingSteps.Contains(Status) || State != (int)VNAction.StateEnum.Done || RequestedAssetTypeID <= 0)
            {
                return false;
            }
            VNProject assets = actionsProject.Session.Projects.GetResourcesProject();
            int next = AllocationStatus(new AssetType(new DtsRecord(assets.Session, assets, RequestedAssetTypeID)).AllocationRule);
            if (next <= 0)
            {
                return false;
            }
            MqEventLog.LogInformation("The request " + ID + " is approved and goes from the step " + Status + " to " + next);
            Status = next;
            return record.UpdateField(VNAction.DtsFields.Status, next);
        }

        /// <summary>
        /// Marks the request fulfilled (Fulfilled, its State) with the asset allocated for it.
        /// </summary>
        public bool UpdateFulfillment(int fulfilled, int state, int allocatedAssetID)
        {
            FieldValueCollection values = _requestsProject.FieldValuesToSave();
            values.Add(VNAction.DtsFields.Fulfilled, fulfilled);
            values.Add(VNAction.DtsFields.State, state);
            values.Add(VNAction.DtsFields.Allocated_Asset_ID, allocatedAssetID);
            State = state;
            return Record.Update(values);
        }

        /// <summary>
        /// Meets the request with the asset chosen by hand: the asset is allocated to the employee
        /// and the request marked fulfilled and Done. false, with the reason in message, when it
        /// can't be.
        /// </summary>
        public bool Fulfill(int allocatedAssetID, ref string message)
        {
            VNProject assets = _requestsProject.Session.Projects.GetResourcesProject();
            if (EmployeeID <= 0)
            {
                message = "The request " + ID + " is for no employee.";
                return false;
            }
            if (!assets.Records.Exists(allocatedAssetID))
            {
                message = "There is no asset " + allocatedAssetID + ".";
                return false;
            }
            new AssetAllocator(assets).Allocate(allocatedAssetID, EmployeeID);
            message = "The asset " + allocatedAssetID + " is allocated to the employee " + EmployeeID + " for the request " + ID + ".";
            return UpdateFulfillment(1, (int)VNAction.StateEnum.Done, allocatedAssetID);
        }
    }

    /// <summary>
    /// The requests for assets in the requests project.
    /// </summary>
    public class RequestActions
    {
        private readonly VNProject _actionsProject;
        private readonly VNProject _requestsProject;

        public RequestActions(VNProject actionsProject, VNProject requestsProject)
        {
            _actionsProject = actionsProject;
            _requestsProject = requestsProject;
        }

        private List<RequestAction> Requests(string condition)
        {
            string sql = "SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(_requestsProject.MainDataTable) + " WHERE [" + VNAction.DtsFields.UsageType.Name +
                "] = @p0 AND [" + VNAction.DtsFields.ActionType.Name + "] = @p1" + condition + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]";
            return _requestsProject.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs(sql, (int)VNAction.UsageEnum.PAM, (int)VNAction.ActionTypeEnum.Request)
                .Select(id =>
                {
                    RequestAction request = new RequestAction(_actionsProject, _requestsProject, id);
                    request.Load();
                    return request;
                }).ToList();
        }

        /// <summary>
        /// The requests not fulfilled yet.
        /// </summary>
        public List<RequestAction> GetPendingFulfillment()
        {
            string fulfilled = "[" + VNAction.DtsFields.Fulfilled.Name + "]";
            return Requests(" AND (" + fulfilled + " IS NULL OR " + fulfilled + " = 0)");
        }

        /// <summary>
        /// Gives the requests without a submitter the submitter of their request asset; how many
        /// were mended.
        /// </summary>
        public int FixSubmitter()
        {
            VNProject assets = _requestsProject.Session.Projects.GetResourcesProject();
            int mended = 0;
            foreach (RequestAction request in Requests("").Where(r => r.Submitter <= 0 && r.AssetSpecificationID > 0))
            {
                int submitter = new DtsRecord(assets.Session, assets, request.AssetSpecificationID).GetFieldValueL(Asset.DtsFields.Submitter);
                if (submitter > 0 && new DtsRecord(_requestsProject.Session, _requestsProject, request.ID).UpdateField(VNAction.DtsFields.Submitter, submitter))
                {
                    mended++;
                }
            }
            MqEventLog.LogInformation("Mended the submitter of " + mended + " requests for assets.");
            return mended;
        }
    }
}
