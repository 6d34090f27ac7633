/*
 * Drives approval actions: it starts an approval by updating the action's record, records
 * completion once the record's State is Done, and, when every hiring approval for an employee has
 * succeeded, queues that employee's provisioning actions and sets the employee active. The
 * constructor keeps the session and the main workflows project, and the completion path reads and
 * saves actions through them. HandleStartApprovalAction works on the project and data store it is
 * given instead. Failures are logged and reported as false or an empty string.
 */
using System;
using System.Text;
using ADODB;
using System.Data;
using System.Data.SqlClient;
using MqUtilsNET;
using MqDBTools404;
using MqCenX20;
using CyneZo;
using MqCenCore;

namespace MqHRITActionExec
{
    internal partial class MqApproval
    {

        /// <summary>
        /// Set in the constructor to ';' and '=', the same pair separator and name/value separator
        /// as REC_MGR_FLD_DELIM and REC_MGR_FLD_VAL_DELIM in Constants.
        /// </summary>
        protected string delimiter;
        protected string equalOp;
        
        public MqApproval(MqCenCore.MqCensusSessionCore session)
        {
            this.delimiter = ";";
            this.equalOp = "=";
            this._session = session;
            // Looked up once here; HandleApprovalUpdated, CheckHiringApprovalStatus and
            // AllHiringApprovalActionsAreComplete all read actions through this project.
            this._actionsProject = session.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_MAIN_WORKFLOWS);

        }

        /// <summary>
        /// Returns the result of the last save that ran. LogMode only logs and saves the action as
        /// SUCCESS; UpdateOnly updates the record and, if that works, saves it as WAITING_PROVIDER;
        /// UpdateAndLog does both in that order. If no save runs, the result is false.
        /// </summary>
        public bool HandleStartApprovalAction(MqCenX20.IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, CMqProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool bisSaved = false;
                bool isMonochrome = true;
                int recordId = actTemp.ID;
                string recordFieldName = "Voters_ID1;Voters_ID2;Voters_ID3";
                // Update string of field=value pairs joined by ';'; three more pairs are appended
                // below when approval data is found.
                string recordFieldValue = "21=14;835=1";

                actTemp.ExecStart = DateTime.Now;

                IMqRecordsMgr recordMgr = actionsProject.Record;

                // The requested field values come back as an XML string; when it is empty the
                // update string keeps only its starting pairs.
                string recordFieldValues = recordMgr.GetInfo(ref recordId, ref recordFieldName, null, Type.Missing);

                if (recordFieldValues != "")
                {
                    //Convert XML string to recordset and get data back.
                    MqXMLHelper xmlHelp = new MqXMLHelper();
                    Recordset approvalList = xmlHelp.XMLStringToRecordset(recordFieldValues);
                    if (!approvalList.EOF)
                    {
                        MqMacroHelper macroHelp = new MqMacroHelper();
                        // Each of the first three columns of the first row is macro-resolved
                        // against this action and URL-encoded, then appended as the 836, 837 and
                        // 838 pairs.
                        recordFieldValue += ";836=" + MqCenUtils.URLEncode(macroHelp.ResolveMacros(MqCenUtils.IfNull(approvalList.Fields[0].Value),
                                                                                false, actTemp.ID, actionsProject, cenApp))
                                         + ";837=" + MqCenUtils.URLEncode(macroHelp.ResolveMacros(MqCenUtils.IfNull(approvalList.Fields[1].Value),
                                                                                false, actTemp.ID, actionsProject, cenApp))
                                         + ";838=" + MqCenUtils.URLEncode(macroHelp.ResolveMacros(MqCenUtils.IfNull(approvalList.Fields[2].Value),
                                                                                                    false, actTemp.ID, actionsProject, cenApp));
                    }
                }
                bool bRedirected = false;

                // In these modes the action is saved as SUCCESS with an end time; the record
                // itself is not changed in this branch.
                if ((execMode == ExecutableActions.ExecuteMode.LogMode) || (execMode == ExecutableActions.ExecuteMode.UpdateAndLog))
                {
                    MqLogToFile l = new MqLogToFile(cenApp);
                    l.LogAction("Running Action " + actTemp.ID + " in log mode - Approval action would have been updated with " + recordFieldValue);
                    actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.SUCCESS;
                    actTemp.ExecEnd = DateTime.Now;
                    bisSaved = actTemp.Save(actionsDB);
                }

                // In UpdateAndLog this runs after the log branch, so a successful update replaces
                // SUCCESS with WAITING_PROVIDER and saves again. If Update returns false, the
                // earlier save's result stands, and in UpdateOnly that means false.
                if (execMode == ExecutableActions.ExecuteMode.UpdateOnly || execMode == ExecutableActions.ExecuteMode.UpdateAndLog)
                {
                    bool r = recordMgr.Update(ref recordFieldValue, ref recordId, ref isMonochrome, false, false, ref bRedirected);
                    if (r)
                    {
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.WAITING_PROVIDER;
                        bisSaved = actTemp.Save(actionsDB);
                    }
                }

                return bisSaved;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }


        /// <summary>
        /// Checks the State of the action's record and, if it is Done, marks the action SUCCESS.
        /// The action is saved in every case, and for a hiring action the employee's hiring
        /// approvals are checked afterwards. Returns the save result, or false on an exception.
        /// </summary>
        public bool HandleApprovalUpdated(VNAction actTemp)
        {
            try
            {
                bool needsCheckApprovalStatus = false;
                if (this._actionsProject.Records.GetRecord(actTemp.ID, false).GetFieldValueL(VNAction.DtsFields.State) == (int)VNAction.StateEnum.Done)
                {
                    actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.SUCCESS;
                    actTemp.ExecEnd = DateTime.Now;
                    needsCheckApprovalStatus = actTemp.EventType == (int)VNAction.EventTypeEnum.hiring;
                }

                // Must come before the check below, so that this action's SUCCESS status is
                // already stored when the pending-approval query in
                // AllHiringApprovalActionsAreComplete runs.
                bool saveActionResult = actTemp.Save(this._actionsProject.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE).MQDataStore);

                if (needsCheckApprovalStatus)
                {
                    CheckHiringApprovalStatus(actTemp.EmployeeID);
                }
                      
                return saveActionResult;

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }


        /// <summary>
        /// Does nothing while hiring approvals are still pending; otherwise queues provisioning
        /// actions using the global-settings and workflow data stores, then sets the employee
        /// active. Returns true in both cases and false only on an exception.
        /// </summary>
        private bool CheckHiringApprovalStatus(int employeeID)
        {
            try
            {
                if (AllHiringApprovalActionsAreComplete(employeeID))
                {
                    MqUtilsNET.MqEventLog.LogInformation("Adding provisioning actions for " + employeeID + " because all the hiring approval actions are complete");
                  
                    MqHRITActionExec h = new MqHRITActionExec();
                    h.AddActionsToBeExecuted(this._actionsProject.DataStore(VNDataStore.DataStoreType.VN_GLOBAL_AND_PROJECTS_SETTINGS_DATASTORE).MQDataStore,
                                this._actionsProject.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE).MQDataStore, employeeID, actionEventType.provisioning, this._session.CenSessionApp);

                    CMqRecordsMgr _MqWFMgr = this._actionsProject.MqProject.Record;


                    this.SetEmployeeActive(employeeID, this._session.CenSessionApp);
                }
                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }
        }
 

        /// <summary>
        /// Gets the employee's hiring approval action IDs as a comma list and counts those whose
        /// row in tblActionExec is not SUCCESS. No IDs means true. Example: for IDs "12,15" with 15
        /// still WAITING_PROVIDER, one row comes back and the result is false. An exception leaves
        /// the result false.
        /// </summary>
        public bool AllHiringApprovalActionsAreComplete(int employeeID)
        {
            bool allComplete = false;
            try
            {
                VNDataStore actionsDataStore = this._actionsProject.DataStore(VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE);
                string actionsPendingToExec = this.GetHiringApprovalActionsForEmp(employeeID, actionsDataStore.MQDataStore, ",");
                if (actionsPendingToExec != "")
                {
                    string sqlSelect = "SELECT [nActionID] FROM [tblActionExec] WHERE nActionID IN (" + actionsPendingToExec +
                        ") AND [nStatus]<>" + ExecutableActionBase.ExecutionStatusEnum.SUCCESS.ToString("d");

                    DataSet approvalsDS = actionsDataStore.ExecuteQuery(sqlSelect);
                    // If the query returns null, this access throws; the exception is caught and
                    // the method returns false.
                    if (approvalsDS.Tables[0] != null)
                    {
                        if (approvalsDS.Tables[0].Rows.Count > 0)
                        {
                            allComplete = false;
                        }
                        else 
                        {
                            allComplete = true;
                        }
                    }
                }
                else
                {
                    allComplete = true;
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
            return allComplete;
        }


        /// <summary>
        /// Selects nID from tblDts for this employee where nUsageType is 1 and the event type is
        /// hiring. GetString with adClipString writes each row followed by delim, and the trailing
        /// delim is then cut off. Example: IDs 12 and 15 give "12,15," and then "12,15". Returns ""
        /// when there are no rows or when an error occurs.
        /// </summary>
        private string GetHiringApprovalActionsForEmp(int employeeID, CMqDataStore actionsDat, string delim)
        {
            try
            {
                string sApprovals = "";
                string sqlSelect = "SELECT [nID] FROM [tblDts] WHERE [Employee_ID]=" + employeeID + " AND [nUsageType]=1 AND [Event_Type]=" + (int)VNAction.EventTypeEnum.hiring;
                object recordEff;
                cenDSConnectionReturnEnum cenConn = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                Recordset rs = actionsDat.GetConnection(ref cenConn).Execute(sqlSelect, out recordEff, 0);
                if (!rs.EOF)
                {
                    sApprovals = rs.GetString(StringFormatEnum.adClipString, -1, "", delim, "");
                    if (sApprovals != "" && sApprovals.EndsWith(delim))
                        sApprovals = sApprovals.Substring(0, sApprovals.LastIndexOf(delim));
                }
                return sApprovals;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return "";
            }
        }

        /// <summary>
        /// Finds a data store in the collection by its type key, using the collection's items array
        /// and keys array. Returns null if the key is absent or an error occurs.
        /// </summary>
        private static CMqDataStore GetDataStore(CMqDataStoreCollection dataStoreCollection, int dataStoreType)
        {
            try
            {
                return (CMqDataStore)GetObjectFromArray((Array)dataStoreCollection.ItemsArray(), (Array)dataStoreCollection.Keys(), dataStoreType);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
        /// <summary>
        /// Walks the keys in order and returns the item at the same index as the first key that
        /// matches. Example: keys [3, 7] and key 7 return list[1]. Each key is cast to int, so a
        /// non-int key throws; that exception is caught and null is returned.
        /// </summary>
        private static object GetObjectFromArray(Array list, Array keys, int key)
        {
            try
            {
                int i = 0;
                foreach (object K in keys)
                {
                    if ((int)K == key)
                        return list.GetValue(i);
                    i++;
                }
                return null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
