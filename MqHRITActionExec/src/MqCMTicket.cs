/*
 * Creates change-management tickets for an action record and later copies the ticket's progress
 * back into that action. HandleCreateChangeMgmtTicket has two creation paths. A positive
 * TemplateTicketID clones that template and sets the employee as contact. Otherwise the action's
 * TicketDefaultValues are macro-resolved and parsed into field values. In either path the
 * execution mode decides whether it only writes a log line, creates the ticket, or both. A created
 * ticket's ID goes into the action's TicketID with status InProgress, and
 * HandleUpdateChangeMgmtTicket later reads that ticket's State and Owner back, marking the action
 * successful once State equals the closed-state constant.
 */
using System;
using System.Linq;
using MqUtilsNET;
using MqCenCore;

namespace MqHRITActionExec
{
    /// <summary>
    /// Holds no fields, so both handlers work only on the action and project passed in and any
    /// instance can be used.
    /// </summary>
    public class MqCMTicket
    {
        //a return of true means the record was saved okay. Don't mess with outside variables
        public bool HandleCreateChangeMgmtTicket(VNAction actTemp, VNProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                // Stays false unless one of the Save calls below runs, so a Manual-mode run whose
                // ticket creation fails returns false and leaves the action unsaved.
                bool iRetVal = false; //retval is to track the status of saving the ticket retval
                // Set in memory before either path; it is only persisted when one of the Save
                // calls runs.
                actTemp.ExecStart = DateTime.Now;
                // A positive template ID selects the template-clone path; zero or a negative value
                // falls through to building the ticket from the action's default values string.
                if (actTemp.TemplateTicketID > 0)
                {
                    //in log file mode - create log entry
                    if (execMode == MqCenCore.ExecutableActions.ExecuteMode.Logging || execMode == MqCenCore.ExecutableActions.ExecuteMode.Both)
                    {
                        MqLogToFile oLogger = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        //write a log file
                        oLogger.LogAction("Running Action "
                            + actTemp.ID
                            + " in log mode - Ticket would have been created in " + actionsProject.Name + " based on template " + actTemp.TemplateTicketID);

                        // In Both mode the manual branch below then overwrites this status with
                        // InProgress and saves again, while ExecEnd keeps the time set here; if
                        // that creation fails, the result of this first save is what gets
                        // returned.
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.Success;
                        actTemp.ExecEnd = DateTime.Now;

                        iRetVal = actTemp.Save(actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.ActionsDataRecords).MQDataStore);
                    }

                    //in manual mode - create ticket
                    if (execMode == MqCenCore.ExecutableActions.ExecuteMode.Manual || execMode == ExecutableActions.ExecuteMode.Both)
                    {
                        // The target project is resolved from the session's project list, not from
                        // actionsProject, which only holds the action records.
                        VNProject projCMActions = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.CMActions);
                        DtsRecordTemplate templateRecord = new DtsRecordTemplate(projCMActions);

                        //create a fieldvaluecollection to hold values
                        MqCenCore.FieldValueCollection projCMActionsFldVals = projCMActions.FieldValuesToSave();

                        //obtain curr action from dataset
                        MqCenCore.DtsRecord currAction = actionsProject.Records.GetRecord(actTemp.ID, false);
                        // The action is re-read from actionsProject so the contact comes from the
                        // stored EmployeeID field of that record.
                        projCMActionsFldVals.Add(ChangeRequest.DtsFields.Contact, currAction.GetFieldValueL(VNAction.DtsFields.EmployeeID));

                        // The template's values are combined with the override collection; a
                        // positive result is taken as the new ticket's record ID.
                        int newID = templateRecord.CreateRecord(actTemp.TemplateTicketID, projCMActionsFldVals);
                        if (newID > 0)
                        {
                            MqEventLog.LogInformation("New Change Management ticket created with ID #" + newID);
                            // InProgress rather than Success because the ticket now exists but is
                            // not finished; HandleUpdateChangeMgmtTicket switches the action to
                            // Success once the ticket's State equals the closed constant.
                            actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.InProgress;
                            actTemp.TicketID = newID;
                            iRetVal = actTemp.Save(actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.ActionsDataRecords).MQDataStore);
                        }
                        else
                        {
                            // On failure the action's status and TicketID are left as they were
                            // and nothing is saved here.
                            MqEventLog.LogWarning("Unable to create Change Management ticket from template " + actTemp.TemplateTicketID);
                        }
                    }

                }
                else
                {
                    //get values form field
                    string TicketValue = actTemp.TicketDefaultValues;
                    MqMacroHelper helper = new MqMacroHelper();
                    // Macros are resolved once, before either mode branch, so the log line and the
                    // created ticket both use the same resolved text.
                    TicketValue = helper.ResolveMacros(TicketValue, false, actTemp.ID, actionsProject.MqProject, actionsProject.Session.CenSessionApp);
                    //in log file mode - create log entry
                    if (execMode == ExecutableActions.ExecuteMode.Logging || execMode == ExecutableActions.ExecuteMode.Both)
                    {
                        MqLogToFile oLogger = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        //write a log file
                        oLogger.LogAction("Running Action "
                            + actTemp.ID
                            + " in log mode - Change Requests would have been created in CM with " + TicketValue);

                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.Success;
                        actTemp.ExecEnd = DateTime.Now;

                        iRetVal = actTemp.Save(actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.ActionsDataRecords).MQDataStore);
                    }

                    if (execMode == ExecutableActions.ExecuteMode.Manual || execMode == ExecutableActions.ExecuteMode.Both)
                    {
                        VNProject projCMActions = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.CMActions);
                        MqCenCore.FieldValueCollection collection = new MqCenCore.FieldValueCollection(projCMActions);

                        // The resolved text is split on ";" into field values for the new ticket.
                        collection.Load(TicketValue, ";");
                        int newID = projCMActions.Records.Create(collection);
                        if (newID > 0)
                        {
                            MqEventLog.LogInformation("New Change Management ticket created with ID #" + newID);
                            actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.InProgress;
                            actTemp.TicketID = newID;
                            iRetVal = actTemp.Save(actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.ActionsDataRecords).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning("Unable to create Change Management ticket with " + TicketValue);
                        }

                    }
                }

                return iRetVal;
            }
            catch (Exception x)
            {
                // Any Save that already ran before the exception stays committed; the caller only
                // sees false.
                MqEventLog.LogError(MqException.Wrap(x));
                return false;
            }
        }

        //a return of true means the record was saved okay. Don't mess with outside variables
        public bool HandleUpdateChangeMgmtTicket(VNAction actTemp, VNProject actionsProject)
        {
            // Returned true both when a save succeeded and when nothing differed; false only after
            // a failed save or an exception.
            bool iRetVal = false;

            try
            {
                VNProject projCMActions = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.CMActions);
                // The ID stored by HandleCreateChangeMgmtTicket when the ticket was created.
                int iTicketID = actTemp.TicketID;
                bool bNeedSave = false;

                DtsRecord cmTicket = new DtsRecord(projCMActions.Session, projCMActions, iTicketID);
                // Makes State and Owner come back as text, which is what the action's TicketState
                // and TicketOwner strings are compared against.
                cmTicket.GetChoiceFieldValueAsID = false;

                string sReqFldVal = cmTicket.GetFieldValueS(ChangeRequest.DtsFields.State);
                // Case-insensitive comparison via ToLower, so "Open" against "open" counts as
                // unchanged and does not trigger a save; a null TicketState throws here and the
                // method returns false.
                if (actTemp.TicketState.ToLower() != sReqFldVal.ToLower())
                {
                    actTemp.TicketState = sReqFldVal;
                    bNeedSave = true;
                }

                // The same variable is reused for the Owner value once the State comparison is
                // done.
                sReqFldVal = cmTicket.GetFieldValueS(ChangeRequest.DtsFields.Owner);
                if (actTemp.TicketOwner.ToLower() != sReqFldVal.ToLower())
                {
                    actTemp.TicketOwner = sReqFldVal;
                    bNeedSave = true;
                }

                if (bNeedSave)
                {
                    // Unlike the comparisons above, this test is exact and case-sensitive. It runs
                    // only when something changed, so an action is completed at most on the save
                    // where its state first moves to the closed value.
                    if (actTemp.TicketState == Constants.CM_CLOSED_STATE_VALUE)
                    {
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.Success;
                        actTemp.ExecEnd = DateTime.Now;
                    }
                    iRetVal = actTemp.Save(actionsProject.DataStore(CyneZo.VNDataStore.DataStoreType.ActionsDataRecords).MQDataStore);
                }
                else
                {
                    // No differences means nothing to write, which still counts as a successful
                    // result.
                    iRetVal = true;
                }
            }
            catch (Exception x)
            {
                MqEventLog.LogError(MqException.Wrap(x));
                iRetVal = false;
            }

            return iRetVal;
        }
    }
}
