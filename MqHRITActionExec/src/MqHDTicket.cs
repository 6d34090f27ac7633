/*
 * Creates and tracks help-desk tickets for help-desk actions. HandleCreateHelpDeskTicket is called
 * from StartAction when the action has no ticket yet. It builds a ticket either from a help-desk
 * template or from a macro-resolved list of default field values, and stores the new ticket ID on
 * the action. HandleUpdateHelpDeskTicket is called from UpdateActiveActions for in-progress
 * actions with a ticket. It copies the ticket's current state and owner back onto the action and
 * completes the action once the ticket is closed. Both methods persist the action through its
 * project's Action data store.
 */
using System;
using System.Linq;
using MqCenCore;
using MqUtilsNET;
using Microsoft.Win32;
using CyneZo;
using MqCenX20;	//for EnumSecurableActions

namespace MqHRITActionExec
{
    public class MqHDTicket
    {
        /// <summary>
        /// Returns false on exception, or when the only save attempted is skipped because ticket
        /// creation failed. Under LogEvenIfDisabled both blocks in a branch run: the action is
        /// first saved as CompleteSuccess, then re-saved as InProgress if a ticket is created.
        /// ExecEnd keeps the time set by the log block.
        /// </summary>
        public bool HandleCreateHelpDeskTicket(VNAction actTemp, VNProject  actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                MqEventLog.LogInformation("In HandleCreateHelpDeskTicket");
                bool okay = false;
                actTemp.ExecStart = DateTime.Now;

                // A positive template ID selects the template branch, which uses no macro
                // resolution. Zero or a negative ID falls through to the default-values branch.
                if (actTemp.TemplateTicketID > 0)	//if the Action has an HD template, create ticket from template
                {
                    if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                    {
                        MqLogToFile logToFile = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        logToFile.LogAction("Running Action " + actTemp.ID + " in log mode - Ticket would have been created in " + actionsProject.Name + " based on template " + actTemp.TemplateTicketID);
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                        actTemp.ExecEnd = DateTime.Now;
                        okay = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.Action).MQDataStore);
                    }

                    if (execMode == ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                    {
                        VNProject helpDeskProj = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
                        DtsRecordTemplate helpDeskTemplate = new DtsRecordTemplate(helpDeskProj);
                        FieldValueCollection helpDeskFieldValues = helpDeskProj.FieldValuesToSave();

                        // The action's own record is read so its EmployeeID becomes the ticket's
                        // Contact. Any other values the template supplies are left to
                        // CreateRecord.
                        DtsRecord act = actionsProject.Records.GetRecord(actTemp.ID);
                        helpDeskFieldValues.Add(HDTicket.DtsFields.Contact, act.GetFieldValueL(VNAction.DtsFields.EmployeeID));

                        int newTicketID = helpDeskTemplate.CreateRecord(actTemp.TemplateTicketID, helpDeskFieldValues);	//create ticket
                        // Only a positive ID counts as a created ticket. On failure the action is
                        // not saved here and stays in its current status.
                        if (newTicketID > 0)
                        {
                            MqEventLog.LogInformation("New HelpDesk ticket created with ID #" + newTicketID);
                            // The action stays InProgress, and UpdateActiveActions keeps polling
                            // the ticket until it closes. Storing TicketID also stops StartAction
                            // from creating a second ticket.
                            actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.InProgress;
                            actTemp.TicketID = newTicketID;		//store ticket id in action row
                            okay = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.Action).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning("Unable to create HelpDesk ticket from template " + actTemp.TemplateTicketID);
                        }
                    }
                }
                else
                {
                    string ticketDefaultValues = actTemp.TicketDefaultValues;
                    MqMacroHelper macroHelper = new MqMacroHelper();
                    // Macros in the default values are resolved before both the log message and
                    // the ticket creation, so both show the same text.
                    ticketDefaultValues = macroHelper.ResolveMacros(ticketDefaultValues, false, actTemp.ID, actionsProject.MqProject, actionsProject.Session.CenSessionApp);

                    if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                    {
                        MqLogToFile logToFile = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        logToFile.LogAction("Running Action " + actTemp.ID + " in log mode - Ticket would have been created in HD project with " + ticketDefaultValues);
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                        actTemp.ExecEnd = DateTime.Now;
                        okay = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.Action).MQDataStore);
                    }

                    if (execMode == ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                    {
                        VNProject helpDeskProj = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
                        FieldValueCollection helpDeskFieldValues = new FieldValueCollection(helpDeskProj);
                        MqEventLog.LogInformation("add ticket with " + ticketDefaultValues);
                        // The resolved string is parsed as field/value pairs separated by
                        // semicolons.
                        helpDeskFieldValues.Load(ticketDefaultValues, ";");
                        int newTicketID = helpDeskProj.Records.Create(helpDeskFieldValues);
                        if (newTicketID > 0)
                        {
                            MqEventLog.LogInformation("New HelpDesk ticket created with ID #" + newTicketID);
                            actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.InProgress;
                            actTemp.TicketID = newTicketID;		//store ticket id in action row
                            okay = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.Action).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning("Unable to create HelpDesk ticket with " + ticketDefaultValues);
                        }
                    }
                }
                return okay;

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns true without saving when nothing changed, and false on exception.
        /// </summary>
        public bool HandleUpdateHelpDeskTicket(VNAction actTemp, VNProject actionsProject)
        {
            try
            {
                //get HelpDesk project, will be used for states
                VNProject helpDeskProj = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);

                int currentTicketId = actTemp.TicketID;
                bool updatedActionRow = false;
                bool okay = false;

                DtsRecord tick = new DtsRecord(helpDeskProj.Session, helpDeskProj, currentTicketId);	//get ticket row
                // The choice fields are read in their non-ID form so they can be compared with the
                // text stored on the action.
                tick.GetChoiceFieldValueAsID = false;
                string currentHelpDeskState = tick.GetFieldValueS(HDTicket.DtsFields.State);
                // The comparison ignores case, so "open" on the action and "Open" on the ticket
                // count as equal and no update is made.
                if (actTemp.TicketState.ToLower() != currentHelpDeskState.ToLower())    //if state different, update action row
                {
                    actTemp.TicketState = currentHelpDeskState;
                    updatedActionRow = true;
                }

                string currentHelpDeskOwner = tick.GetFieldValueS(HDTicket.DtsFields.Owner);
                if (actTemp.TicketOwner.ToLower() != currentHelpDeskOwner.ToLower())      //if handler different, update action row
                {
                    actTemp.TicketOwner = currentHelpDeskOwner;
                    updatedActionRow = true;
                }

                if (updatedActionRow)
                {
                    // The closed check is an exact, case-sensitive match, and it is only reached
                    // when state or owner changed on this pass.
                    if (actTemp.TicketState == Constants.HD_CLOSED_STATE_VALUE)     //if the helpdesk ticket is closed, consider the action complete (status = 3)
                    {
                        actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                        actTemp.ExecEnd = DateTime.Now;
                    }
                    okay = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.Action).MQDataStore);
                }
                else
                    okay = true;
                return okay;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }
    }
}
