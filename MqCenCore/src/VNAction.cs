using System;
using System.Data;
using CyneZo;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// What every executable action has: when it ran and how far it got.
    /// </summary>
    public abstract class ExecutableActionBase
    {
        /// <summary>
        /// The execution status (nStatus of tblActionExec). The names the handlers use for the same
        /// status share its value: an action waiting for a provider is in progress, and every kind of
        /// success is complete.
        /// </summary>
        public enum ExecutionStatusEnum
        {
            NewAction = 0,
            InProgress = 1, WAITING_PROVIDER = 1,
            CompleteSuccess = 3, Success = 3, SUCCESS = 3
        }

        public DateTime ExecStart { get; set; }
        public DateTime ExecEnd { get; set; }
        public ExecutionStatusEnum ExecStatus { get; set; }
    }

    /// <summary>
    /// An action of the actions project (a record of its main table) with its execution (a row of
    /// tblActionExec in the same database). Templates (usage type Template) are copied into actions
    /// for an employee or an asset when their event happens; an action starts when its predecessor
    /// (PrevAction) is complete.
    /// </summary>
    public class VNAction : ExecutableActionBase
    {
        public enum ActionTypeEnum
        {
            /// <summary>Every type, where a type is asked for.</summary>
            MaskAllNonENUMerics = 0,
            Command = 1,
            HelpDesk = 2,
            ChangeMgmt = 3,
            Manual = 4,
            Email = 5,
            Approval = 6,
            ADTask = 7,
            Request = 8
        }

        public enum EventTypeEnum
        {
            Provisioning = 1,
            Deprovisioning = 2,
            hiring = 3,
            termination = 4,
            RequestForAsset = 5
        }

        /// <summary>
        /// What a record of the actions project is (nUsageType): a template, an action to execute, or
        /// a request for an asset.
        /// </summary>
        public enum UsageEnum
        {
            Template = 0,
            Action = 1,
            PAM = 2
        }

        /// <summary>
        /// The State field: a person marks a manual action, an approval or a request Done.
        /// </summary>
        public enum StateEnum
        {
            Open = 1,
            Done = 2
        }

        public enum ActionStartedEnum
        {
            No = 0,
            Yes = 1
        }

        /// <summary>
        /// The steps of a request for an asset (the Status field) once its approvals are done.
        /// </summary>
        public enum StatusEnum
        {
            Ałocate_Requested_Asset = 30,
            Auto_Generate_Asset = 31,
            Manually_Process_Request = 32
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "Name");
            public static readonly DeclaredDtsField Summary = new DeclaredDtsField(2, "Summary");
            public static readonly DeclaredDtsField ActionType = new DeclaredDtsField(3, "Action_Type");
            public static readonly DeclaredDtsField EventType = new DeclaredDtsField(4, "Event_Type");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(5, "Employee_ID");
            public static readonly DeclaredDtsField UsageType = new DeclaredDtsField(6, "nUsageType");
            public static readonly DeclaredDtsField PrevAction = new DeclaredDtsField(7, "Prev_Action");
            public static readonly DeclaredDtsField EarliestStartDate = new DeclaredDtsField(8, "Earliest_Start_Date");
            public static readonly DeclaredDtsField TemplateTicketID = new DeclaredDtsField(9, "Template_Ticket_ID");
            public static readonly DeclaredDtsField TicketDefaultValues = new DeclaredDtsField(10, "Ticket_Default_Values");
            public static readonly DeclaredDtsField TicketID = new DeclaredDtsField(11, "Ticket_ID");
            public static readonly DeclaredDtsField TicketState = new DeclaredDtsField(12, "Ticket_State");
            public static readonly DeclaredDtsField TicketOwner = new DeclaredDtsField(13, "Ticket_Owner");
            public static readonly DeclaredDtsField Command = new DeclaredDtsField(14, "Command");
            public static readonly DeclaredDtsField EmailTo = new DeclaredDtsField(15, "Email_To");
            public static readonly DeclaredDtsField EmailFrom = new DeclaredDtsField(16, "Email_From");
            public static readonly DeclaredDtsField EmailCc = new DeclaredDtsField(17, "Email_Cc");
            public static readonly DeclaredDtsField EmailSubject = new DeclaredDtsField(18, "Email_Subject");
            public static readonly DeclaredDtsField EmailBody = new DeclaredDtsField(19, "Email_Body");
            public static readonly DeclaredDtsField EmailBodyIsHTML = new DeclaredDtsField(20, "Email_Body_Is_HTML");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(21, "Status");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(22, "State");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(23, "Owner");
            public static readonly DeclaredDtsField Priority = new DeclaredDtsField(24, "Priority");
            public static readonly DeclaredDtsField Assigned_Work_Team = new DeclaredDtsField(25, "Assigned_Work_Team");
            public static readonly DeclaredDtsField Submitter = new DeclaredDtsField(26, "Submitter");
            public static readonly DeclaredDtsField RequestedAssetOwner = new DeclaredDtsField(27, "Requested_Asset_Owner");
            public static readonly DeclaredDtsField RequestedAssetType = new DeclaredDtsField(28, "Requested_Asset_Type");
            public static readonly DeclaredDtsField Asset_Request_ID = new DeclaredDtsField(29, "Asset_Request_ID");
            public static readonly DeclaredDtsField ApprovalQuestion = new DeclaredDtsField(30, "Approval_Question");
            public static readonly DeclaredDtsField Minimum_Voters = new DeclaredDtsField(31, "Minimum_Voters");
            public static readonly DeclaredDtsField Charge_Type = new DeclaredDtsField(32, "Charge_Type");
            public static readonly DeclaredDtsField ADTask = new DeclaredDtsField(33, "AD_Task");
            public static readonly DeclaredDtsField Fulfilled = new DeclaredDtsField(34, "Fulfilled");
            public static readonly DeclaredDtsField Allocated_Asset_ID = new DeclaredDtsField(35, "Allocated_Asset_ID");
            public static readonly DeclaredDtsField ActionStarted = new DeclaredDtsField(835, "Action_Started");
            public static readonly DeclaredDtsField Voters_ID1 = new DeclaredDtsField(836, "Voters_ID1");
            public static readonly DeclaredDtsField Voters_ID2 = new DeclaredDtsField(837, "Voters_ID2");
            public static readonly DeclaredDtsField Voters_ID3 = new DeclaredDtsField(838, "Voters_ID3");
        }

        /// <summary>
        /// From a row of the actions project's main table joined with its tblActionExec row.
        /// </summary>
        public VNAction(VNProject project, DataRow row)
        {
            VNDataRow r = new VNDataRow(row);
            Project = project;
            ID = r.GetL(DtsRecordCollection.FLD_ID);
            ActionType = (ActionTypeEnum)r.GetL(DtsFields.ActionType.Name);
            EventType = r.GetL(DtsFields.EventType.Name);
            EmployeeID = r.GetL(DtsFields.EmployeeID.Name);
            PrevAction = r.GetL(DtsFields.PrevAction.Name);
            EarliestStartDate = r.GetD(DtsFields.EarliestStartDate.Name);
            TemplateTicketID = r.GetL(DtsFields.TemplateTicketID.Name);
            TicketDefaultValues = r.Get(DtsFields.TicketDefaultValues.Name);
            TicketID = r.GetL(DtsFields.TicketID.Name);
            TicketState = r.Get(DtsFields.TicketState.Name);
            TicketOwner = r.Get(DtsFields.TicketOwner.Name);
            Command = r.Get(DtsFields.Command.Name);
            EmailTo = r.Get(DtsFields.EmailTo.Name);
            EmailFrom = r.Get(DtsFields.EmailFrom.Name);
            EmailCc = r.Get(DtsFields.EmailCc.Name);
            EmailSubject = r.Get(DtsFields.EmailSubject.Name);
            EmailBody = r.Get(DtsFields.EmailBody.Name);
            EmailBodyIsHTML = r.GetB(DtsFields.EmailBodyIsHTML.Name);
            ADTask = r.GetL(DtsFields.ADTask.Name);
            ExecStatus = (ExecutionStatusEnum)r.GetL(VNActionCollection.FLD_EXEC_STATUS);
            ExecStart = r.GetD(VNActionCollection.FLD_EXEC_START);
            ExecEnd = r.GetD(VNActionCollection.FLD_EXEC_END);
        }

        public VNProject Project { get; }
        public int ID { get; }
        public ActionTypeEnum ActionType { get; }
        public int EventType { get; }
        public int EmployeeID { get; }
        public int PrevAction { get; }
        public DateTime EarliestStartDate { get; }
        public int TemplateTicketID { get; }
        public string TicketDefaultValues { get; }
        public int TicketID { get; set; }
        public string TicketState { get; set; }
        public string TicketOwner { get; set; }
        public string Command { get; }
        public string EmailTo { get; set; }
        public string EmailFrom { get; set; }
        public string EmailCc { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public bool EmailBodyIsHTML { get; }
        /// <summary>The directory task of an ADTask action (Constants.ACTION_TASK_... of the engine).</summary>
        public int ADTask { get; }

        private static object DateOrNull(DateTime date)
        {
            return date == DateTime.MinValue || date.Ticks == 0 ? null : (object)date;
        }

        /// <summary>
        /// Writes the ticket the action follows and its execution into the actions database;
        /// false, with the reason logged, when that failed.
        /// </summary>
        public bool Save(CMqDataStore actionsDataStore)
        {
            try
            {
                VNDataStore ds = new VNDataStore(actionsDataStore);
                ds.ExecuteNonQuery("UPDATE " + MqCenUtils.BracketString(Project.MainDataTable) + " SET [" + DtsFields.TicketID.Name + "] = @p0, [" + DtsFields.TicketState.Name +
                    "] = @p1, [" + DtsFields.TicketOwner.Name + "] = @p2 WHERE [" + DtsRecordCollection.FLD_ID + "] = @p3", -1, TicketID, TicketState, TicketOwner, ID);
                object[] values = { (int)ExecStatus, DateOrNull(ExecStart), DateOrNull(ExecEnd), ID };
                if (ds.ExecuteNonQuery("UPDATE [" + VNActionCollection.TBL_ACTION_EXEC + "] SET [" + VNActionCollection.FLD_EXEC_STATUS + "] = @p0, [" + VNActionCollection.FLD_EXEC_START +
                    "] = @p1, [" + VNActionCollection.FLD_EXEC_END + "] = @p2 WHERE [" + VNActionCollection.FLD_ACTION_ID + "] = @p3", -1, values) == 0)
                {
                    ds.ExecuteNonQuery("INSERT INTO [" + VNActionCollection.TBL_ACTION_EXEC + "] ([" + VNActionCollection.FLD_EXEC_STATUS + "], [" + VNActionCollection.FLD_EXEC_START + "], [" +
                        VNActionCollection.FLD_EXEC_END + "], [" + VNActionCollection.FLD_ACTION_ID + "]) VALUES (@p0, @p1, @p2, @p3)", -1, values);
                }
                MqEventLog.LogInformation("Action " + ID + " saved with the status " + ExecStatus, MqEventLog.EventLogLevel.Detail);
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
