/*
 * Handles a user's termination: it queues the termination actions for the user, terminates the
 * account, deallocates every asset assigned to the user, and then sets the provisioning status of
 * assets whose actions have all been executed. The status step is shared with other callers
 * through a static overload. That overload takes any event type and either one user ID or 0 for
 * all users. Errors are logged and not rethrown.
 */
using System;
using System.Linq;
using System.Data;
using MqCenCore;
using MqDBTools404;

namespace MqHRITActionExec
{
    internal partial class UserAssets
    {
        
        private UserAccount _user;

        public UserAssets(UserAccount user)
        {
            this._user = user;
            // The session is taken from the project of the user's record, and every method here
            // depends on it.
            this._session = user.DtsRecUser.Project.Session;
        }

        public void ProcessTermination()
        {
            try
            {
                
                VNProject assetsProject = this._session.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_ASSETS_MAIN);
                CyneZo.VNDataStore assetsDB = assetsProject.DataStore(CyneZo.VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE);
                VNProject actionsProject = this._session.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_MAIN_WORKFLOWS);
                CyneZo.VNDataStore actionsDB = actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE);

                ExecutableActions eActions = new ExecutableActions(this._session);
                // Termination actions are queued before the account is terminated and its assets
                // are deallocated.
                eActions.AddToBeExecutedForUser(this._user.ID, VNAction.EventTypeEnum.termination);

                this._user.Terminate();
                this.StartDeprovisioningAssets();
                // Runs last, so it sees the provisioning statuses left behind by the deallocations
                // above.
                this.SetProvisioningStatusIfActionsComplete(VNAction.EventTypeEnum.termination);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
        
        private void StartDeprovisioningAssets()
        {
            try
            {
                VNProject assetsProject = this._session.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_ASSETS_MAIN);
                CyneZo.VNDataStore assetsDB = assetsProject.DataStore(CyneZo.VNDataStore.DataStoreType.VN_PROJ_WORKFLOW_DATASTORE);

                // A null or empty result means there is nothing to deallocate; otherwise the IDs
                // are logged joined by ';'.
                int[] arr = this._user.GetAssignedAssetIDs(0);
                if (arr != null  && arr.Count() > 0)
                {
                    MqUtilsNET.MqEventLog.LogInformation("The assets assigned to the user " + this._user.ID + " are: " + String.Join(";", arr)+
                        " and each one will be deprovisioned.");
                    foreach (int assetID in arr)
                    {
                        // Assets are deallocated only when the user ID is positive; this is
                        // checked for each asset.
                        if (this._user.ID > 0)
                        {
                            _session.AssetCollection.GetAsset(assetID).Deallocate();
                        }
                    }
                }
                else 
                {
                    MqUtilsNET.MqEventLog.LogInformation("No assets are assigned to the user " + this._user.ID + " so none need to be deprovisioned.");
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }


        }



        private bool SetProvisioningStatusIfActionsComplete(VNAction.EventTypeEnum type)
        {
            return SetProvisioningStatusIfActionsComplete(this._session, type, this._user.ID);
        }

        public static bool SetProvisioningStatusIfActionsComplete_ForAnyUser(MqCensusSessionCore session, VNAction.EventTypeEnum type)
        {
            return SetProvisioningStatusIfActionsComplete(session, type, 0);
        }

        /// <summary>
        /// For termination it picks assets whose status is Queued and sets them to Deprovisioning.
        /// For any other event it picks assets whose status is null or not Deprovisioned,
        /// Deprovisioning or Queued, and sets them to Provisioned. An asset with no linked action
        /// is set at once; one with actions is set only when all of them are executed. Returns true
        /// unless an exception occurs.
        /// </summary>
        private static bool SetProvisioningStatusIfActionsComplete(MqCensusSessionCore session, VNAction.EventTypeEnum type, int forUserID)
        {
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Setting the Assets for action event type=" + type);
                VNProject assetsProject = session.Projects.Get(VNProject.ProjTemplate.TEMPL_VND_ASSETS_MAIN);
                string where = "";
                Asset.ProvisioningStatus provStatus = Asset.ProvisioningStatus.Provisioned;

                if (type == VNAction.EventTypeEnum.termination)
                {
                    where = "([" + Asset.DtsFields.ProvisioningStatus.Name + "]=" + (int)Asset.ProvisioningStatus.Queued + ")";
                    provStatus = Asset.ProvisioningStatus.Deprovisioning;
                }
                else
                {
                    where = "(([" + Asset.DtsFields.ProvisioningStatus.Name + "] NOT IN (" + (int)Asset.ProvisioningStatus.Deprovisioned +
                        ", " + (int)Asset.ProvisioningStatus.Deprovisioning + ", " + (int)Asset.ProvisioningStatus.Queued + ")) OR [" + Asset.DtsFields.ProvisioningStatus.Name + "] IS NULL)";
                }

                // The LEFT JOINs give one row per combination of linked action and linked
                // employee, so an asset can be visited more than once. Rows with no linked action
                // carry a null nActID.
                string sql = "SELECT [tblDts].[nID], [tblActRes].[nActID], [tblEmpRes].[nEmpID] FROM (([tblDts] LEFT JOIN [tblActRes] ON [tblDts].[nID] = [tblActRes].[nResID]) "+
                    "LEFT JOIN [tblEmpRes] ON [tblDts].[nID] = [tblEmpRes].[nResID]) " +
                    "WHERE ((" + where + ") AND [nUsageType] = 1 AND [tShowInSummary]='-1')";
                // A forUserID of 0, as passed by the _ForAnyUser overload, leaves out the employee
                // filter.
                if (forUserID > 0)
                {
                    sql += " AND [tblEmpRes].[nEmpID]=" + forUserID;
                }
                MqUtilsNET.MqEventLog.LogInformation("sql=" + sql);

                DataSet ds = assetsProject.ExecuteQuery(sql);
                if (ds != null)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            int assetID = CyneZo.VNDataRow.GetL(dr, "nID");
                            int empID = CyneZo.VNDataRow.GetL(dr, "nEmpID");

                            // A new approval helper is built for each row and reads the main
                            // workflows project from the same session.
                            MqApproval approvalClass = new MqApproval(session);

                            // For events other than hiring, the approval check is skipped because
                            // the || short-circuits; for hiring, the asset waits until every
                            // hiring approval for the linked employee has succeeded.
                            if ((type != VNAction.EventTypeEnum.hiring) || (approvalClass.AllHiringApprovalActionsAreComplete(empID)))
                            {
                                Asset asset = session.AssetCollection.GetAsset(assetID);

                                // A null or DBNull nActID means the join found no action for this
                                // asset.
                                if (dr["nActID"] == null || dr["nActID"] == DBNull.Value)
                                {
                                    //if there are no actions set the status to intended one - (ie: provisioned or deprovisioned)
                                    MqUtilsNET.MqEventLog.LogInformation("No actions for asset id:" + assetID);
                                    asset.SetProvisioningStatus(provStatus);
                                }
                                else
                                {
                                    MqUtilsNET.MqEventLog.LogInformation("There are actions for the asset id:" + assetID);
                                    if (asset.Actions.AreAllActionsExecuted())
                                    {
                                        //if actions completed - (ie: provisioned or deprovisioned)
                                        MqUtilsNET.MqEventLog.LogInformation("All the actions for the asset " + assetID + " are complete");
                                        asset.SetProvisioningStatus(provStatus);
                                    }
                                    else
                                    {
                                        MqUtilsNET.MqEventLog.LogInformation("NOT all the actions for the asset " + assetID + " are complete");
                                    }
                                }
                            }
                            
                        } //foreach
                    }
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogInformation("No assets found for the event type " + type + " and user id:" + forUserID);
                } //else - no assets


                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
                return false;
            }

        }

    }
}
