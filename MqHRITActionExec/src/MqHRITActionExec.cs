using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MqCenX20;
using MqDBTools404;
using MqCenCore;
using Microsoft.Win32;
using System.Data;
using MqUtilsNET;
using ADODB;
using MqSQL10;
using CyneZo;
using static MqCenCore.ConfigurationItemManager;
using static CyneZo.VNDataStore;

namespace MqHRITActionExec
{
	/// <summary>
	/// COM entry point. ExecuteActions is hidden from COM and runs the scheduled pass. The Add
	/// methods queue actions for a user or an asset.
	/// </summary>
	[ComVisible(true)]
	public class MqHRITActionExec : IMqHRITActionExec
	{
		#region Const
		private const string ACTIONS_PROJECT_NAME = "Actions";
		const int USERS_PROJECT_ID = 8;
		const int RESOURCE_PROJECT_ID = 15;
		#endregion

		#region Functions not used
		
		public void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp)
		{
		}
		#endregion
		#region functions used	
        /// <summary>
        /// Order matters. Terminations and asset requests run before Load, so any actions they
        /// create are picked up in this pass. Updates run before starts so finished actions can
        /// release their successors.
        /// </summary>
        [ComVisible(false)]
        public void ExecuteActions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("ExecuteActions, Start");
                VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Action);
                VNActionCollection executableActions = new VNActionCollection(session);

                //Process users recently terminated
                ProcessRecentlyTerminatedEmployees(session);

                //handle pending asset requests
                ExpiredAssets assetMgr = new ExpiredAssets();
                assetMgr.TriggerActions(session);

                MqEventLog.LogInformation("Call Handle Action Request Assets");
                VNAssetMgr resourceMgr = new VNAssetMgr();
                resourceMgr.HandlePendingRequests(session);

                //Look for Actions to be Executed
                MqEventLog.LogInformation("Load all executable Actions");
                executableActions.Load("");     //loads active actions for executable days (today) and where exec status not complete

                if (executableActions.Count > 0)
                {
                    MqEventLog.LogInformation("Found " + executableActions.Count + " active executable Actions.", MqEventLog.EventLogLevel.Always);
                    // Updates change status on the same objects in this collection. A ticket found
                    // closed here makes its action CompleteSuccess, so StartNextActions can start
                    // the next action in the same run.
                    UpdateActiveActions(executableActions, actionsProject.DataStore(VNDataStore.DataStoreType.Action), actionsProject, session);		//updates next executables; updates helpdesk and chgmgmt tickets; and approval initiated via approval actions (but status of actions updated in approval processing)
                    MqEventLog.LogInformation("Will now Start any Next Actions if defined to be run after one completed.");
                    StartNextActions(session, executableActions, actionsProject.DataStore(VNDataStore.DataStoreType.Action), actionsProject);				//starts any next actions if defined
                }
                else
                {
                    MqEventLog.LogInformation("No active executable Actions");
                }
                // - call  session method that, loops through all users, and calls method set Provision status to correct enum result (New, in progress, provisioned) based on rules
                MqEventLog.LogInformation("Call Set Assets Provisioned Status");
                // Runs even when no actions were found, so statuses still follow actions completed
                // elsewhere.
                UserAssets.SetProvisioningStatusIfActionsComplete_ForAnyUser(session, VNAction.EventTypeEnum.Provisioning);

                // - call  session method that, loops through all users, and calls method set Deprovision status to correct enum result (New, in progress, provisioned) based on rules
                MqEventLog.LogInformation("Call Set Assets De-provisioned Status");
                UserAssets.SetProvisioningStatusIfActionsComplete_ForAnyUser(session, VNAction.EventTypeEnum.Deprovisioning);

                MqEventLog.LogInformation("ExecuteActions End");
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed. The caller never sees an exception.
                MqEventLog.LogError(ex);
            }

        }

		[ComVisible(true)]
		public void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp)
		{
			try
			{
				MqEventLog.LogInformation("In AddActionsToBeExecuted");
				// A null datastore makes this a silent no-op.
				if (resourcesDat != null && actionsDat != null)
				{
					VNDataStore vnResDS = new VNDataStore(resourcesDat);
					VNDataStore vnActDS = new VNDataStore(actionsDat);
					
					MqCensusSessionCore session = new MqCensusSessionCore(cenApp);

                    ExecutableActions executableActions = new ExecutableActions(session);

                    executableActions.AddToBeExecutedForUser(employeeID, type);
				}
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(MqException.Wrap(ex));
			}
		}

		[ComVisible(true)]
		public void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp)
		{
            try
            {

                MqCensusSessionCore Session = new MqCensusSessionCore(cenApp);
                ExecutableActions executableActions = new ExecutableActions(Session);
                // An int cast to an enum is not range-checked, so any value reaches
                // AddToBeExecutedForAsset_SetProvisioningStatusIfComplete unchanged.
                Asset.ProvisioningStatus newProvStatus = (Asset.ProvisioningStatus)resourceStatus;
                executableActions.AddToBeExecutedForAsset_SetProvisioningStatusIfComplete(resourceID, newProvStatus, type);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
			
		}

        /// <summary>
        /// End-date terminations run first, so users made Inactive in this run fall within the
        /// lookup window below.
        /// </summary>
        private void ProcessRecentlyTerminatedEmployees(MqCensusSessionCore session)
        {
            try
            {
                string debugMessage = "Looking for users recently set to Status Inactive (= " + (int)UserAccount.UserAccountStatus.Inactive + ") .";

                //First look for users who are past their final day and not previously terminated.
                //For those set termed.
                SetStatusForTerminatedEmployeeJobs(session);


                //In some cases, HRIT user previously left manually set via record edit system EndDate
                List<UserAccount> terminatedUsers = session.UserAccounts.GetTerminated(DateTime.Now.AddDays(-7), DateTime.Now);
                if (terminatedUsers != null && terminatedUsers.Count > 0)
                {
                    debugMessage += "Will process the " + terminatedUsers.Count + " users terminated recently: " + String.Join(";", terminatedUsers);
                    foreach (UserAccount terminatedEmployee in terminatedUsers)
                    {
                        UserAssets processUser = new UserAssets(terminatedEmployee);
                        processUser.ProcessTermination();
                    }
                } else
                {
                    debugMessage += "No users terminated recently. ";
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        //This method looks at the job records of status = active, and sets their status to terminated 
        //If their end date has been set in the past.
        //Also set when end time is in the past.
        private bool SetStatusForTerminatedEmployeeJobs(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In SetStatusForTerminatedEmployeeJobs");

                VNDataStore usersdataStore = session.GetUsersDataStore();
                MqCenInt.IMqSQLWhereHelper oWhereHelper = new MqSQL10.CMqSQLWhereHelper();

                // Date and time are formatted separately for the provider. With an end date of
                // yesterday, a row matches at any time. With an end date of today at 17:00, it
                // matches only after 17:00.
                string workstationDateNowFmt = oWhereHelper.FormatValue(DateTime.Now.ToString(), (int)DataType.CenDate, usersdataStore.ProviderType, false);    //formatted date now
                string workstationTimeNowFmt = oWhereHelper.FormatValue(DateTime.Now.ToString(), (int)DataType.CenTime, usersdataStore.ProviderType, false);    //formatted time now

                //we only want the records where the employee termination date has passed, but message type hasn't been triggered yet
                string jobsTable = GetJobTable(session);
                // If the date cannot be formatted, nothing is updated and true is still returned.
                if (workstationDateNowFmt != "")
                {
                    // The IS NULL test is needed because <> is never true for NULL in SQL, so rows
                    // with no status would otherwise be skipped.
                    string strSql = "SELECT [nID] FROM [" + jobsTable + "] WHERE ([End_Date] < " + workstationDateNowFmt + " OR ([End_Date] = " + workstationDateNowFmt + " AND [End_Time] < " + workstationTimeNowFmt + ")) AND ([Employment_Status] <> " + (int)UserAccount.UserAccountStatus.Inactive + " OR [Employment_Status] IS NULL)";
                    MqEventLog.LogInformation("sql=" + strSql);
                    int[] arrIds = usersdataStore.Execute_GetIDs(strSql);
                    if (arrIds != null && arrIds.Count() > 0)
                    {
                        MqEventLog.LogInformation("Users with IDs: " + String.Join(";", arrIds) + " will be terminate automatically based on their End Date/Time.", MqEventLog.EventLogLevel.Always);
                        FieldValueCollection fldValColl = new FieldValueCollection(session.Projects.GetUsersProject());
                        fldValColl.Add(UserAccount.DtsFields.Status, (int)UserAccount.UserAccountStatus.Inactive, ""); //then update the user's employment status to terminated (done here so that we have the primary position recnum instead of an ID)					
                        // One update for all matched IDs rather than one per user.
                        session.Projects.GetUsersProject().Records.Update(arrIds, fldValColl);      //update all in one sql call
                    }
                    else
                    {  //nothing to do
                        MqEventLog.LogInformation("There are no users to terminate automatically based on their End Date/Time.");
                    }
                }
                // Returns false only on an exception.
                return true;   //if nothing done or worked then still return true 
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }


        private void UpdateActiveActions(VNActionCollection actions, VNDataStore actionsDB, VNProject project, MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("In UpdateActiveActions");
                foreach (VNAction act in actions)
                {
                    // Only InProgress actions are polled here. New actions are handled in
                    // StartNextActions.
                    if (act.ExecStatus == ExecutableActionBase.ExecutionStatusEnum.InProgress)
                    {
                        switch (act.ActionType)
                        {
                            case VNAction.ActionTypeEnum.Command:		//if type command, next actions handled only in HandleRunCommand
                                break;
                            case VNAction.ActionTypeEnum.HelpDesk:
                                if (act.TicketID > 0)
                                {
                                    MqHDTicket helpDeskEvents = new MqHDTicket();
                                    helpDeskEvents.HandleUpdateHelpDeskTicket(act, project);	//handle stuff (state, owner in case you want to auto-close based on state) + if completed start next action
                                }
                                break;
                            case VNAction.ActionTypeEnum.ChangeMgmt:
                                if (act.TicketID > 0)
                                {
                                    MqCMTicket changeMgmtEvents = new MqCMTicket();
                                    changeMgmtEvents.HandleUpdateChangeMgmtTicket(act, project);	//handle stuff (state, owner in case you want to auto-close based on state) + if completed start next action
                                }
                                break;
                            case VNAction.ActionTypeEnum.Manual:
                                MqManual manualEvents = new MqManual();
                                manualEvents.HandleActionUpdated(act, actionsDB, project);	//if completed, start next by updating this action's next actions exec time
                                break;
                            case VNAction.ActionTypeEnum.Email:	//if type email, next actions handled only in HandleSendEmail
                                break;
                            case VNAction.ActionTypeEnum.Approval:
                                MqApproval approvalEvents = new MqApproval(session);
                                approvalEvents.HandleApprovalUpdated(act);	//update approval in case deny or done; then if completed start next, in both cases change action status based on result of approval
                                break;
                            case VNAction.ActionTypeEnum.ADTask:	//if type ad task, next actions handled only in HandleADTask
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        private bool StartNextActions(MqCensusSessionCore session, VNActionCollection actions, VNDataStore actionsDB, VNProject project)
		{
			try
			{
                ConfigurationItemManager settings = session.Settings;
                // A None setting is treated as Actions, so actions really execute unless a log
                // mode is chosen.
                ExecutableActions.ExecuteMode execMode = (ExecutableActions.ExecuteMode)settings.GetSettingValueL(ConfigurationItemManager.Setting.MqActionsMode);	
                if (execMode == ExecutableActions.ExecuteMode.None)
					execMode = ExecutableActions.ExecuteMode.Actions;

				foreach (VNAction act in actions)
				{
					if (act != null)
					{
						// An action with no predecessor starts once EarliestStartDate has passed.
						// A chained action also needs its predecessor in this same loaded
						// collection with CompleteSuccess.
						if (act.PrevAction == 0 && act.ExecStatus == ExecutableActionBase.ExecutionStatusEnum.NewAction && act.EarliestStartDate <= DateTime.Now)  //no prev, execstatus = notyetexec & emprecorddate in past, start
						{
							StartAction(session.CenSessionApp, act, actionsDB.MQDataStore, project, execMode);		//starts action and sets status to inprogress after sent
						}
						else if (act.ExecStatus == ExecutableActionBase.ExecutionStatusEnum.NewAction && actions.Exists(act.PrevAction) && actions.Item(act.PrevAction).ExecStatus == ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess && act.EarliestStartDate <= DateTime.Now)	//if prev action exists & it succeeded, start
						{
							StartAction(session.CenSessionApp, act, actionsDB.MQDataStore, project, execMode);		//starts action and sets status to inprogress after sent
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(MqException.Wrap(ex));
				return false;
			}
		}

		/// <summary>
		/// Ticket actions that already have a TicketID are skipped and return false, as do unlisted
		/// types. StartNextActions ignores the result.
		/// </summary>
		private bool StartAction(IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, VNProject project, ExecutableActions.ExecuteMode execMode)
		{
			try
			{
				bool okay = false;
				MqEventLog.LogInformation("Action #" + actTemp.ID + " (Type " + actTemp.ActionType + ")");
				switch (actTemp.ActionType)
				{
					case VNAction.ActionTypeEnum.HelpDesk:
						if (actTemp.TicketID <= 0)
						{
							MqHDTicket helpDeskEvents = new MqHDTicket();
							okay = helpDeskEvents.HandleCreateHelpDeskTicket(actTemp, project, execMode);
						}
						break;
					case VNAction.ActionTypeEnum.ChangeMgmt:
						if (actTemp.TicketID <= 0)
						{
							MqCMTicket changeMgmtEvents = new MqCMTicket();
							okay = changeMgmtEvents.HandleCreateChangeMgmtTicket(actTemp, project, execMode);
						}
						break;
					case VNAction.ActionTypeEnum.Command:
						MqCommand scriptLoaderEvents = new MqCommand();
						okay = scriptLoaderEvents.HandleRunCommand(cenApp, project.MqProject, actTemp, actionsDB, execMode);
						break;
					case VNAction.ActionTypeEnum.Email:
						MqEmail emailEvents = new MqEmail();
						okay = emailEvents.HandleSendEmail(cenApp, project.MqProject, actTemp, actionsDB, execMode);
						break;
					case VNAction.ActionTypeEnum.Manual:
						MqManual manualEvents = new MqManual();
						okay = manualEvents.HandleStartManualAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);	//set tovalue, record last mod value; set record last mod?
						break;
					case VNAction.ActionTypeEnum.Approval:
						MqApproval workflowEvents = new MqApproval(project.Session);
						okay = workflowEvents.HandleStartApprovalAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);
						break;
					case VNAction.ActionTypeEnum.ADTask:
						MqActiveDirectory activeDirectoryEvents = new MqActiveDirectory();
						okay = activeDirectoryEvents.HandleADTask(cenApp, project.MqProject, actTemp, actionsDB, execMode);
						break;
				}
				return okay;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(MqException.Wrap(ex));
				return false;
			}
		}

        private bool EmployeeHasActiveJobs(int employeeID, VNDataStore usersDB, MqCensusSessionCore session)
		{
			try
			{
				bool empHasActiveJobs = false;
				string jobsTable = GetJobTable(session);
				// Rows with NULL Employment_Status count as active.
				string strSql = "SELECT * FROM [" + jobsTable + "] WHERE [nID]=" + employeeID +
					" AND ([Employment_Status] IS NULL OR [Employment_Status] <> " + (int)UserAccount.UserAccountStatus.Inactive+ ")";
				DataSet results = usersDB.ExecuteQuery(strSql);
				// Tables[0] is assumed to exist whenever the query returns a DataSet.
				if (results != null && results.Tables[0].Rows.Count > 0)
					empHasActiveJobs = true;

				return empHasActiveJobs;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(MqException.Wrap(ex));
				return false;
			}
		}

        private bool EmployeeHasOtherJobsSameRole(int employeeID, int roleID, string roleFieldName, VNDataStore usersDB, MqCensusSessionCore session )
		{
			try
			{
				bool empHasOtherJobsSameRole = false;   //bool to return
				string jobsTable = GetJobTable(session);
				// Doubling ']' keeps the name from closing the bracketed identifier. A null name
				// becomes an empty one.
				string safeRoleFieldName = (roleFieldName ?? "").Replace("]", "]]");
				string strSql = "SELECT * FROM [" + jobsTable + "] WHERE [" + safeRoleFieldName + "]=" + roleID + " AND [nID]=" + employeeID +
					" AND [Employment_Status]<>" + (int)UserAccount.UserAccountStatus.Inactive;
				DataSet results = usersDB.ExecuteQuery(strSql);
				if (results != null && results.Tables[0].Rows.Count > 0)
					empHasOtherJobsSameRole = true;

				return empHasOtherJobsSameRole;
			}
			catch (Exception ex)
			{
				MqEventLog.LogError(MqException.Wrap(ex));
				return false;
			}
		}

		private string GetJobTable(MqCensusSessionCore session)
		{
			// Only the exact value "1" selects tblUser. Any other value, including an unset one,
			// selects tblUser_Employment.
			string settingValue = new ConfigurationItemManager(session).GetSettingValue(Setting.MqEmploymentStatusMode);
			string jobsTable = "";
			if (settingValue == "1")
				jobsTable = "tblUser";
			else
				jobsTable = "tblUser_Employment";
			return jobsTable;
		}
        #endregion

        public void FixAssetRequests(MqCensusSessionCore session)
        {
            try
            {
                session.OpenProject(16, true);
                RequestActions actions = new RequestActions(session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID), session.Projects.Get(VNProject.ProjTemplate.Action));
                actions.FixSubmitter();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
