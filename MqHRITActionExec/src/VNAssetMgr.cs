/*
 * Builds, fulfils and allocates asset request actions. GenerateRequestAction opens a service
 * session and reads the requested asset's submitter and assigned person. It then reads the asset
 * type's owner, approver groups, priority, work team and allocation settings and turns them into
 * field values for a new record in the requests project. Approval levels that have a group and are
 * not waived for the employee fill voter fields, and the first such level, together with the
 * approval and allocation rules, picks the starting status. Fulfill completes one existing request
 * action, and HandlePendingRequests allocates assets for pending requests whose status calls for
 * automatic allocation or generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using MqCenInt;

namespace MqHRITActionExec
{
    public partial class VNAssetMgr : IVNAssetMgr
    {
        /// <summary>
        /// Opens a trusted session from the service logon file only when _session is null; a
        /// session already held, including one set by Fulfill, is reused as is.
        /// </summary>
        private void Initialize()
        {
            if (_session == null)
            {
                _session = new MqCenCore.MqCensusSessionCore();
                MqCenCore.VNLogonInfoFile lInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                _session.OpenTrustedSession(lInfo.User, lInfo.CenSessionFile, "SERVICE_SESSION_REFERENCE_PLACEHOLDER");
            }
        }

        /// <summary>
        /// Clears _session after closing it, so the next Initialize call opens a new session
        /// instead of reusing a closed one.
        /// </summary>
        private void Terminate()
        {
            if (_session != null)
            {
                _session.CloseSession();
                _session = null;
            }
        }

        /// <summary>
        /// Reports success through the return value and any explanation through sMsg, which is
        /// cleared first and receives the exception message if one is thrown.
        /// </summary>
        public bool Fulfill(int iAllocatedAssetID, int iRequestActionID, IMqCenApp cenApp, ref string sMsg)
        {
            try
            {
                sMsg = "";
                // Builds the session on the caller's application object rather than on the service
                // logon used by Initialize.
                _session = new MqCenCore.MqCensusSessionCore(cenApp);
                // The caller's current project is remembered so it can be reopened after
                // fulfilment, leaving the application on the project it started with when no
                // exception occurs.
                object projID = cenApp.CurrentProject.ProjectID;
                MqCenCore.VNProject projActions = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.ActionsProject);

                MqCenCore.VNProject projReqActions = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.RequestsProj);
                // The request action spans both the actions project and the requests project and
                // is identified by iRequestActionID; Load reads it before Fulfill is called.
                MqCenCore.RequestAction reqAct = new MqCenCore.RequestAction(projActions, projReqActions, iRequestActionID);
                reqAct.Load();
                bool result = reqAct.Fulfill(iAllocatedAssetID, ref sMsg);
                cenApp.OpenProject(projID, false);
                return result;
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                sMsg = x.Message;
                return false;
            }

        }
        public int GenerateRequestAction(int iAssetType, int iAssetID, CMqDataStore dsAssetsDat, CMqProject oActionsProj, assetRequestType iRequestType)
        {
            // Stays 0 when no record is created: no session, no field values, or an exception,
            // which is logged and not rethrown.
            int iNewReqActionID = 0;
            try
            {
                // Opens the service session used by all the helper methods below through _session.
                this.Initialize();
                if (_session != null)
                {
                    MqEventLog.LogInformation("GenerateRequestAction for " + iAssetID, MqEventLog.EventLogLevel.Detail);

                    int irequestedForID = 0;
                    string assetTypeName = "";

                    // The same project lookup is repeated at creation time further down.
                    MqCenCore.VNProject projReqActions = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.RequestsProj);

                    MqCenCore.FieldValueCollection newFldVals = projReqActions.FieldValuesToSave();

                    //set basic fields
                    SetMappedAssetRequestActionVals(iAssetID, newFldVals, ref irequestedForID);

                    //set fields for asset type
                    SetMappedAssetTypeRequestActionVals(iAssetType, newFldVals, irequestedForID, iRequestType, iAssetID, ref assetTypeName);

                    // The type mapping always adds Status and Minimum_Voters when it returns
                    // normally and rethrows otherwise, so this holds whenever both mapping calls
                    // complete.
                    if (newFldVals.Count > 0)
                    {
                        // A fixed record of the requests project supplies name, approval question
                        // and summary text; if it is not found those three fields are omitted and
                        // the record is still created.
                        MqCenCore.DtsRecord reqActionTemplate = projReqActions.Records.GetRecord(366, false);
                        if (reqActionTemplate != null)
                        {
                            newFldVals.Add(MqCenCore.VNAction.DtsFields.Name, reqActionTemplate.GetFieldValueS(MqCenCore.VNAction.DtsFields.Name));
                            newFldVals.Add(MqCenCore.VNAction.DtsFields.ApprovalQuestion, reqActionTemplate.GetFieldValueS(MqCenCore.VNAction.DtsFields.ApprovalQuestion));
                            // The template's summary is formatted with the asset type name as its
                            // only argument.
                            newFldVals.Add(MqCenCore.VNAction.DtsFields.Summary, MqCenUtils.FormatString(reqActionTemplate.GetFieldValueS(MqCenCore.VNAction.DtsFields.Summary), new string[] { assetTypeName }));
                        }
                        // Fixed values that tag the new record as an asset request: the requested
                        // asset and type IDs plus the usage, action type, event type and started
                        // enum values.
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.Asset_Request_ID, iAssetID);
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.RequestedAssetType, iAssetType);
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.UsageType, (int)MqCenCore.VNAction.UsageEnum.PAM);
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.ActionType, (int)MqCenCore.VNAction.ActionTypeEnum.Request);
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.EventType, (int)MqCenCore.VNAction.EventTypeEnum.RequestForAsset);
                        newFldVals.Add(MqCenCore.VNAction.DtsFields.ActionStarted, (int)MqCenCore.VNAction.ActionStartedEnum.Yes);

                        // Field values are logged by ID before creation so the created record can
                        // be traced back to its inputs.
                        MqEventLog.LogInformation("Create Request Action with: " + newFldVals.ToStringIDs());
                        iNewReqActionID = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.RequestsProj).Records.Create(newFldVals);
                    }

                    // Closes the session after creation so the next call starts again from
                    // Initialize.
                    this.Terminate();
                }
                else
                {
                    // Reached when Initialize could not open a session; the method then returns 0.
                    MqEventLog.LogWarning("VNAssetMgr.GenerateRequestAction - session is null. Call with Initialize first");
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }

            return iNewReqActionID;
        }

        /// <summary>
        /// Reads all needed asset-type fields in one GetMultipleFieldValues call and writes the
        /// derived owner, voter, priority, work team, status and minimum-voter fields into
        /// fieldVals; assetTypeName is returned for the summary text.
        /// </summary>
        private void SetMappedAssetTypeRequestActionVals(int iAssetType, MqCenCore.FieldValueCollection fieldVals, int iRequestedForID, assetRequestType iRequestType, int iRequestedAsset, ref string assetTypeName)
        {
            try
            {
                int status = 0;
                // Starting value; overwritten below by the first approval level that applies, or
                // by 20 when none does.
                int defaultApprovalTask = 14; //TASK 1 - First Approval (default value)
                bool bApproversDefined = false;

                MqCenCore.DtsRecord assetType = new MqCenCore.DtsRecord(this._session, this._session.Projects.Get(MqCenCore.VNProject.ProjTemplate.AssetsProj), iAssetType);

                MqCenCore.FieldValueCollection assetTypeFldVals =
                    assetType.GetMultipleFieldValues(new int[]{MqCenCore.Asset.DtsFields.Asset_Request_Owner.ID,
                                                               MqCenCore.Asset.DtsFields.Asset_Request_Level_1_Approvers.ID,
                                                               MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_1.ID,
                                                               MqCenCore.Asset.DtsFields.Asset_Request_Level_2_Approvers.ID,
                                                               MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_2.ID,
                                                               MqCenCore.Asset.DtsFields.Asset_Request_Level_3_Approvers.ID,
                                                               MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_3.ID,
                                                               MqCenCore.Asset.DtsFields.Asset_Request_Priority.ID,
                                                               MqCenCore.Asset.DtsFields.Asset_Request_WorkTeam.ID,
                                                               MqCenCore.Asset.DtsFields.Name.ID,
                                                               MqCenCore.Asset.DtsFields.Approval_Needed_For.ID,
                                                               MqCenCore.Asset.DtsFields.Minimum_Approvers_Required.ID,
                                                               MqCenCore.Asset.DtsFields.Allocation_Rule.ID});

                int defaultOwner = assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Asset_Request_Owner);
                // Owner, priority and work team are only copied when positive, so unset type
                // fields leave the request's fields unset.
                if (defaultOwner > 0)
                {
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.Owner, defaultOwner);
                }

                // All three levels are always evaluated so every applicable level gets its voter
                // field, but only the first one that applies sets the task: with approvers on
                // levels 2 and 3 only, the task is 15 and Voters_ID2 and Voters_ID3 are both
                // filled.
                if (SetApproverVals(fieldVals, assetTypeFldVals, iRequestedForID, iRequestedAsset, 1))
                {
                    if (!bApproversDefined)
                    {
                        defaultApprovalTask = 14;
                        bApproversDefined = true;
                    }
                }
                if (SetApproverVals(fieldVals, assetTypeFldVals, iRequestedForID, iRequestedAsset, 2))
                {
                    if (!bApproversDefined)
                    {
                        defaultApprovalTask = 15;
                        bApproversDefined = true;
                    }
                }
                if (SetApproverVals(fieldVals, assetTypeFldVals, iRequestedForID, iRequestedAsset, 3))
                {
                    if (!bApproversDefined)
                    {
                        defaultApprovalTask = 16;
                        bApproversDefined = true;
                    }
                }

                int iPriority = assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Asset_Request_Priority);
                if (iPriority > 0)
                {
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.Priority, iPriority);
                }

                int iWorkTeam = assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Asset_Request_WorkTeam);
                if (iWorkTeam > 0)
                {
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.Assigned_Work_Team, iWorkTeam);
                }

                // Passed back by ref for the summary text built by GenerateRequestAction.
                assetTypeName = assetTypeFldVals.GetValueS(MqCenCore.Asset.DtsFields.Name);

                // No level applied, so the request starts at the no-approval assignment task.
                if (!bApproversDefined)
                {
                    defaultApprovalTask = 20; //TASK 1 - Assignment - no approval
                }

                // The approval and allocation rules are consulted only when Approval_Needed_For is
                // positive and the allocation rule is not NotApplicable; otherwise status stays 0
                // and falls back to the default task below.
                int iApprovalNeeded = assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Approval_Needed_For);
                if (iApprovalNeeded > 0)
                {
                    MqCenCore.AssetType.RequestAllocationRuleType requestAllocationRule = (MqCenCore.AssetType.RequestAllocationRuleType)assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Allocation_Rule);
                    if (requestAllocationRule != MqCenCore.AssetType.RequestAllocationRuleType.NotApplicable)
                    {
                        status = GetRequestActionStatus(iRequestType, (MqCenCore.AssetType.ApprovalNeededFor)iApprovalNeeded, requestAllocationRule, defaultApprovalTask, bApproversDefined);
                    }
                }

                // Also covers GetRequestActionStatus returning 0, which happens for rules it does
                // not map or after an exception it caught.
                if (status <= 0)
                {
                    status = defaultApprovalTask;
                }

                fieldVals.Add(MqCenCore.VNAction.DtsFields.Status, status);

                int iMinimumApprovals = assetTypeFldVals.GetValueL(MqCenCore.Asset.DtsFields.Minimum_Approvers_Required);
                // Added even when zero, so the request always carries a Minimum_Voters value.
                fieldVals.Add(MqCenCore.VNAction.DtsFields.Minimum_Voters, iMinimumApprovals);

            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                // Rethrown so GenerateRequestAction logs again and returns 0 without creating a
                // record.
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the level's approver group is set and the requested-for employee
        /// is not in that level's waiver groups; the voter field is written only in that case.
        /// </summary>
        private bool SetApproverVals(MqCenCore.FieldValueCollection fieldVals, MqCenCore.FieldValueCollection assetTypeFldVals, int iRequestedForID, int iRequestedAsset, int approvalLevel)
        {
            bool retVal = false;
            try
            {
                CyneZo.DeclaredDtsField assetTypeApproversField = null;
                CyneZo.DeclaredDtsField assetTypeNotApprovedField = null;
                CyneZo.DeclaredDtsField reqActionVoterField = null;

                // Each level maps to its own approvers field, waiver field and voter field on the
                // request.
                switch (approvalLevel)
                {
                    case 1:
                        assetTypeApproversField = MqCenCore.Asset.DtsFields.Asset_Request_Level_1_Approvers;
                        assetTypeNotApprovedField = MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_1;
                        reqActionVoterField = MqCenCore.VNAction.DtsFields.Voters_ID1;
                        break;
                    case 2:
                        assetTypeApproversField = MqCenCore.Asset.DtsFields.Asset_Request_Level_2_Approvers;
                        assetTypeNotApprovedField = MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_2;
                        reqActionVoterField = MqCenCore.VNAction.DtsFields.Voters_ID2;
                        break;
                    case 3:
                        assetTypeApproversField = MqCenCore.Asset.DtsFields.Asset_Request_Level_3_Approvers;
                        assetTypeNotApprovedField = MqCenCore.Asset.DtsFields.No_Approval_Needed_Level_3;
                        reqActionVoterField = MqCenCore.VNAction.DtsFields.Voters_ID3;
                        break;
                }
                // An empty approvers value means the level has no approval step.
                string groupVal = assetTypeFldVals.GetValueS(assetTypeApproversField);
                if (!string.IsNullOrEmpty(groupVal))
                {
                    string notApproveFor = assetTypeFldVals.GetValueS(assetTypeNotApprovedField);
                    // With no requested-for employee (ID 0) ApprovalNotRequired returns false, so
                    // the level's approvers always apply.
                    if (!ApprovalNotRequired(iRequestedForID, notApproveFor))
                    {
                        //Resolve macros for any field refs
                        MqCenCore.MultiChoiceValues approvers = new MqCenCore.MultiChoiceValues(groupVal);
                        MqCenCore.DtsRecord assetRecord = new MqCenCore.DtsRecord(_session, _session.OpenProject(MqCenCore.VNProject.ProjTemplate.AssetsProj), iRequestedAsset);
                        approvers.ResolveMacros(assetRecord);
                        fieldVals.Add(reqActionVoterField, approvers.GetValue());
                        retVal = true;
                    }
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                throw;
            }

            return retVal;
        }


        /// <summary>
        /// Returns the default approval status when approvers exist and the approval rule covers
        /// this request type; otherwise it maps the allocation rule to a status. Example: request
        /// type role, Approval_Needed_For AssetRequest, approvers defined, rule FollowApproval
        /// gives Auto_Generate_Asset. A rule outside the three cases gives 0.
        /// </summary>
        private int GetRequestActionStatus(assetRequestType iRequestType, MqCenCore.AssetType.ApprovalNeededFor iApprovalNeeded, MqCenCore.AssetType.RequestAllocationRuleType requestAllocationRule, int iDefaultApprovalStatus, bool bHasApprovers)
        {
            try
            {
                int status = 0;

                if (bHasApprovers)
                {
                    // The role check and the request check are independent ifs; each sets the same
                    // default value, so either match is enough.
                    if (iRequestType == assetRequestType.role)
                    {
                        if (iApprovalNeeded == MqCenCore.AssetType.ApprovalNeededFor.RoleAssignment || iApprovalNeeded == MqCenCore.AssetType.ApprovalNeededFor.Both)
                        {
                            status = iDefaultApprovalStatus;
                        }
                    }
                    if (iRequestType == assetRequestType.request)
                    {
                        if (iApprovalNeeded == MqCenCore.AssetType.ApprovalNeededFor.AssetRequest || iApprovalNeeded == MqCenCore.AssetType.ApprovalNeededFor.Both)
                        {
                            status = iDefaultApprovalStatus;
                        }
                    }
                }
                // Reached when there are no approvers or the approval rule does not cover this
                // request type.
                if (status == 0)
                {
                    switch (requestAllocationRule)
                    {
                        case MqCenCore.AssetType.RequestAllocationRuleType.RequestApproved:
                            status = (int)MqCenCore.VNAction.StatusEnum.Ałocate_Requested_Asset;
                            break;
                        case MqCenCore.AssetType.RequestAllocationRuleType.FollowApproval:
                            status = (int)MqCenCore.VNAction.StatusEnum.Auto_Generate_Asset;
                            break;
                        case MqCenCore.AssetType.RequestAllocationRuleType.OtherActions:
                            status = (int)MqCenCore.VNAction.StatusEnum.Manually_Process_Request;
                            break;
                    }
                }
                return status;
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                // 0 makes the caller fall back to the default approval task.
                return 0;
            }
        }

        /// <summary>
        /// Resets iRequestedFor to 0 first, so the caller sees 0 if the asset lookup fails; errors
        /// here are logged and swallowed, unlike the type mapping, which rethrows.
        /// </summary>
        private void SetMappedAssetRequestActionVals(int iAssetID, MqCenCore.FieldValueCollection fieldVals, ref int iRequestedFor)
        {
            iRequestedFor = 0;

            try
            {
                MqCenCore.FieldValueCollection assetRequestFldVals = new MqCenCore.DtsRecord(_session, _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.AssetsProj), iAssetID).GetMultipleFieldValues(new int[] { MqCenCore.Asset.DtsFields.Submitter.ID, MqCenCore.Asset.DtsFields.Allocated_To_Person.ID });

                // Submitter and allocated person are only copied when positive.
                int submitterID = assetRequestFldVals.GetValueL(MqCenCore.Asset.DtsFields.Submitter);
                if (submitterID > 0)
                {
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.Submitter, submitterID);
                }
                //add ID of employee the request is for
                int allocatedTo = assetRequestFldVals.GetValueL(MqCenCore.Asset.DtsFields.Allocated_To_Person);
                if (allocatedTo > 0)
                {
                    // The allocated person becomes both the requested asset owner and the employee
                    // of the request, and is returned for the approval waiver checks.
                    iRequestedFor = allocatedTo;
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.RequestedAssetOwner, allocatedTo);
                    fieldVals.Add(MqCenCore.VNAction.DtsFields.EmployeeID, allocatedTo);
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
            }
        }

        /// <summary>
        /// Treats both a null reference and DBNull as a missing value.
        /// </summary>
        private static bool IsNullValue(object rowVal)
        {
            try
            {
                bool result = false;

                if (rowVal == null)
                {
                    result = true;
                }
                else if (rowVal is System.DBNull)
                {
                    result = true;
                }
                return result;
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string instead of throwing when the lookup fails.
        /// </summary>
        private object GetValueOfField(CMqProject objProject, int iRecID, string sFieldName)
        {
            try
            {
                return objProject.Record.GetValueOfField(iRecID, sFieldName);
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                return "";
            }
        }

        /// <summary>
        /// Returns true when the employee belongs to any group named in the ';'-separated list.
        /// Example: "A;B" with the employee in group B returns true. A non-positive employee ID or
        /// an empty list returns false without a lookup; any exception also yields false.
        /// </summary>
        private bool ApprovalNotRequired(int iEmployeeID, string sGroups)
        {
            try
            {
                bool result = false;

                if (iEmployeeID > 0 && sGroups != "")
                {
                    IMqGroupMgr groupMgr = new CMqGroupMgr();
                    groupMgr.Initialize(_session.DataStore(CyneZo.VNDataStore.DataStoreType.Groups).MQDataStore);

                    // Type.Missing is passed by ref as the omitted optional argument of GetGroups.
                    object missing = Type.Missing;
                    object[] employeeGroups = (object[])groupMgr.GetGroups(false, iEmployeeID, ref missing);

                    foreach (string val in sGroups.Split(';'))
                    {
                        // Each name is compared with the entries of the returned groups array, and
                        // the loop stops at the first match.
                        if (employeeGroups.Contains(val))
                        {
                            result = true;
                            break;
                        }
                    }
                }
                return result;
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever no exception occurs, whether or not any request was processed.
        /// </summary>
        public bool HandlePendingRequests(MqCenCore.MqCensusSessionCore cenSess)
        {
            try
            {
                bool doLog = true;

                MqCenCore.VNProject ActionsProject = cenSess.Projects.Get(MqCenCore.VNProject.ProjTemplate.ActionsProject);
                MqCenCore.VNProject RequestsProject = cenSess.Projects.Get(MqCenCore.VNProject.ProjTemplate.RequestsProj);

                MqCenCore.RequestActions reqActions = new MqCenCore.RequestActions(ActionsProject, RequestsProject);
                List<MqCenCore.RequestAction> pendingRequests = reqActions.GetPendingFulfillment();
                if (pendingRequests != null && pendingRequests.Count > 0)
                {
                    MqEventLog.LogInformationDebug("No expired assets to process.");

                    //allocate assets where requests are approved
                    foreach (MqCenCore.RequestAction reqAct in pendingRequests.Where(act => act.Status > 0))
                    {
                        // Runs before the status checks below, which read reqAct.Status after this
                        // call.
                        reqAct.ChangeStatusIfWaiting(ActionsProject);
                        MqEventLog.LogInformation("VNAssetMgr.HandlePendingRequests"
                                                        + " Fulfilling Pending Requests for Allocation of Assets. "
                                                        + "Request for allocating an asset of Asset Type:" + reqAct.RequestedAssetTypeID
                                                        + string.Format("; Status of the related Request Action {0} is:{1}",
                                                                                reqAct.ID, reqAct.Status), MqEventLog.EventLogLevel.Detail);
                        // Requests without a positive asset type ID are only logged.
                        if (reqAct.RequestedAssetTypeID > 0)
                        {
                            // Only these two statuses lead to allocation; GetRequestActionStatus
                            // assigns them for the RequestApproved and FollowApproval rules.
                            if ((reqAct.Status == (int)MqCenCore.VNAction.StatusEnum.Ałocate_Requested_Asset) ||
                                (reqAct.Status == (int)MqCenCore.VNAction.StatusEnum.Auto_Generate_Asset))
                            {
                                MqCenCore.AssetAllocator allocator = new MqCenCore.AssetAllocator(cenSess.Projects.GetResourcesProject());

                                // The asset record named by AssetSpecificationID holds the
                                // requested specification; if it has no assigned person, the
                                // request's employee is filled in before allocation.
                                MqCenCore.Asset reqAsset = new MqCenCore.Asset(cenSess.Projects.GetResourcesProject(), reqAct.AssetSpecificationID);

                                //allocate asset to employee
                                if (reqAsset.AllocatedToPerson == 0)
                                {
                                    reqAsset.AllocatedToPerson = reqAct.EmployeeID;
                                }

                                // A positive result is the ID of the allocated asset instance.
                                int iAssetInstanceID = allocator.ProcessRequestedAsset(reqAsset);

                                MqEventLog.LogInformation(string.Format(". The specifications of the asset are stored in the asset {0}.",
                                              reqAct.AssetSpecificationID)
                                              + string.Format("\n=>Resulted in allocating the asset instance with ID:{0}",
                                                                      iAssetInstanceID), MqEventLog.EventLogLevel.Detail);
                                // The request is marked fulfilled only when an instance was
                                // actually allocated; otherwise it stays pending for a later pass.
                                if (iAssetInstanceID > 0)
                                {
                                    //mark request as fulfilled
                                    reqAct.UpdateFulfillment(1, 1, iAssetInstanceID);
                                }
                            }
                            else
                            {
                                MqEventLog.LogInformation(string.Format(". The request is not for automatically assigning an asset (either created or from stock). The asset specs are in the asset ID {0}.",
                                              reqAct.AssetSpecificationID), MqEventLog.EventLogLevel.Detail);
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation(string.Format(". The request will not be processed because the asset type is {0}.",
                                           reqAct.RequestedAssetTypeID), MqEventLog.EventLogLevel.Detail);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformationDebug("No pending fulfillment actions to process.");
                }

                return doLog;
            }
            catch (Exception x)
            {
                MqEventLog.LogError(x);
                return false;
            }
        }

    }
}
