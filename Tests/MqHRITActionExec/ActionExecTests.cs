/*
 * Integration tests for the action engine MqHRITActionExec and the asset manager VNAssetMgr, each
 * run on a new database holding user, asset, action and help desk projects. Tests create records
 * with the static Add helper and the local wrappers. They write rows straight into the link and
 * execution tables to set up state, then call Pass for one scheduled run or call an engine method
 * directly. Results are checked through record fields, tblActionExec statuses, tblMailQueue rows
 * and the log files. Several tests run more than one pass, to show that a waiting action moves on
 * only after its ticket, its state or its predecessor changes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MqCenCore;
using MqCenX20;
using MqUtilsNET;
using Tests;
using static Tests.TestServer;
using Act = MqCenCore.VNAction.DtsFields;
using Res = MqCenCore.Asset.DtsFields;
using Usr = MqCenCore.UserAccount.DtsFields;
using Status = MqCenCore.ExecutableActionBase.ExecutionStatusEnum;

namespace MqHRITActionExec.Tests
{
    /// <summary>
    /// The action engine's scheduled pass and the desktop application's calls, on a fresh database of
    /// the SQL Server stand-in with a users, an assets, an actions and a help desk project.
    /// </summary>
    [TestClass()]
    public class ActionExecTests
    {
        /// <summary>
        /// Computed once when the class loads; used as the earliest start date so new actions are
        /// already due, and as past end and expiry dates.
        /// </summary>
        private static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);

        private string _server;
        /// <summary>
        /// Opened once per test on a new database; each project below is taken from this session.
        /// </summary>
        private MqCensusSessionCore _session;
        private VNProject _users, _assets, _actions, _helpDesk;

        [TestInitialize()]
        public void Install()
        {
            _server = TestServer.NewFolder();
            // One row per project for OpenSession; the projects are then looked up by template
            // below.
            _session = TestServer.OpenSession(_server, "(1, 'Users', 2, 'MqUsers', 'tblUser'), (2, 'Assets', 1, 'MqAssets', NULL), (3, 'Actions', 5, 'MqActions', NULL), (4, 'Help desk', 4, 'MqHelpDesk', NULL)");
            _users = _session.Projects.GetUsersProject();
            _assets = _session.Projects.GetResourcesProject();
            _actions = _session.Projects.Get(VNProject.ProjTemplate.Action);
            _helpDesk = _session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
        }

        /// <summary>
        /// Creates a due action of the given type; the caller's field/value pairs are appended
        /// after the usage, type and start-date pairs.
        /// </summary>
        private int NewAction(VNAction.ActionTypeEnum type, params object[] fieldsAndValues)
        {
            // Add takes alternating fields and values, so the pair list must stay even.
            return Add(_actions, new object[] { Act.UsageType, (int)VNAction.UsageEnum.Action, Act.ActionType, (int)type, Act.EarliestStartDate, Yesterday }.Concat(fieldsAndValues).ToArray());
        }

        /// <summary>
        /// Creates a template for the given event; the engine copies templates into real actions,
        /// as the later asserts show.
        /// </summary>
        private int Template(VNAction.ActionTypeEnum type, VNAction.EventTypeEnum eventType, params object[] fieldsAndValues)
        {
            return Add(_actions, new object[] { Act.UsageType, (int)VNAction.UsageEnum.Template, Act.ActionType, (int)type, Act.EventType, (int)eventType }.Concat(fieldsAndValues).ToArray());
        }

        /// <summary>
        /// Reads a field as text from a freshly loaded record, so it sees what the engine stored.
        /// </summary>
        private static string Get(VNProject project, int id, DeclaredDtsField field)
        {
            return project.Records.GetRecord(id).GetFieldValueS(field);
        }

        private static int GetL(VNProject project, int id, DeclaredDtsField field)
        {
            return project.Records.GetRecord(id).GetFieldValueL(field);
        }

        private static VNDataStore Store(VNProject project)
        {
            return project.DataStore(VNDataStore.DataStoreType.Records);
        }

        /// <summary>
        /// tblActRes pairs an action with an asset; any other table name is given employee and
        /// asset columns.
        /// </summary>
        private void Link(string table, int first, int second)
        {
            string columns = table == "tblActRes" ? "[nActID], [nResID]" : "[nEmpID], [nResID]";
            // first and second bind to @p0 and @p1, in the column order chosen above.
            Store(_assets).ExecuteNonQuery("INSERT INTO [" + table + "] (" + columns + ") VALUES (@p0, @p1)", -1, first, second);
        }

        /// <summary>
        /// Writes an execution row directly, as if an earlier pass had left the action in this
        /// status.
        /// </summary>
        private void SetExecStatus(int actionID, Status status)
        {
            Store(_actions).ExecuteNonQuery("INSERT INTO [tblActionExec] ([nActionID], [nStatus]) VALUES (@p0, @p1)", -1, actionID, (int)status);
        }

        /// <summary>
        /// Reads the status the engine last stored for the action in tblActionExec.
        /// </summary>
        private Status ExecStatus(int actionID)
        {
            return (Status)MqCenUtils.IfNullL(Store(_actions).ExecuteScalar("SELECT [nStatus] FROM [tblActionExec] WHERE [nActionID] = @p0", actionID));
        }

        private DataRowCollection Mails()
        {
            // Ordered by ID, so index 0 is the first mail queued.
            return Store(_actions).ExecuteQuery("SELECT * FROM [tblMailQueue] ORDER BY [nID]").Tables[0].Rows;
        }

        private int[] ActionsOf(int employeeID, VNAction.EventTypeEnum eventType)
        {
            // Ordered by ID, so index 0 is the earliest copy the engine created for that employee
            // and event.
            return Store(_actions).Execute_GetIDs("SELECT [nID] FROM [tblDts] WHERE [Employee_ID] = @p0 AND [Event_Type] = @p1 AND [nUsageType] = 1 ORDER BY [nID]", employeeID, (int)eventType);
        }

        private void Pass()
        {
            // One scheduled pass with a new engine each time, so nothing carries over between
            // passes except the database.
            new MqHRITActionExec().ExecuteActions(_session);
        }

        [TestMethod()]
        public void ScheduledPassDoesEachStepTest()
        {
            // An active user whose employment ended yesterday; the pass is expected to deactivate
            // the user and start the leaver steps.
            int leaver = Add(_users, Usr.Full_Name, "Ann Leaver", Usr.Status, (int)UserAccount.Status.Active, Usr.Can_Log_In, 1);
            Store(_users).ExecuteNonQuery("INSERT INTO [tblUser_Employment] ([nID], [End_Date], [Employment_Status]) VALUES (@p0, @p1, @p2)", -1, leaver, Yesterday, (int)UserAccount.Status.Active);
            int laptop = Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.Allocated_To_Person, leaver);
            // The laptop and printer get the same tShowInSummary value, so they differ only in the
            // allocation and the employee link.
            Store(_assets).ExecuteNonQuery("UPDATE [tblDts] SET [tShowInSummary] = '-1' WHERE [nID] = @p0", -1, laptop);
            Link("tblEmpRes", leaver, laptop);
            int printer = Add(_assets, Res.Name, "Printer", Res.UsageType, (int)Asset.UsageEnum.Asset);
            Store(_assets).ExecuteNonQuery("UPDATE [tblDts] SET [tShowInSummary] = '-1' WHERE [nID] = @p0", -1, printer);
            // The termination template that the leaver's copied action should take its name from.
            Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.termination, Act.Name, "Collect the badge");

            // The deprovisioning template is linked to the phone type, and the phone expired
            // yesterday, so the pass should copy that template and link the copy to the phone.
            int phoneType = Add(_assets, Res.Name, "Phone", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            Link("tblActRes", Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.Deprovisioning, Act.Name, "Wipe the phone"), phoneType);
            int phone = Add(_assets, Res.Name, "Phone 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, phoneType, Res.ExpiryDate, Yesterday, Res.Asset_Sub_status, 1);

            int newcomer = Add(_users, Usr.Full_Name, "Bob Newcomer", Usr.Status, (int)UserAccount.Status.Active);
            // The monitor type's allocation rule is RequestApproved; the specification asset names
            // the newcomer, and the stock monitor of the same type is unallocated.
            int monitorType = Add(_assets, Res.Name, "Monitor", Res.UsageType, (int)Asset.UsageEnum.AssetType, Res.Allocation_Rule, (int)AssetType.RequestAllocationRuleType.RequestApproved);
            int specification = Add(_assets, Res.Name, "Monitor for Bob", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, monitorType, Res.Allocated_To_Person, newcomer);
            int stock = Add(_assets, Res.Name, "Monitor 7", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, monitorType);
            // A request that is ready for allocation; the pass should give the stock monitor to
            // the newcomer and record it on the request.
            int request = Add(_actions, Act.UsageType, (int)VNAction.UsageEnum.PAM, Act.ActionType, (int)VNAction.ActionTypeEnum.Request, Act.Status, (int)VNAction.StatusEnum.Ałocate_Requested_Asset,
                Act.RequestedAssetType, monitorType, Act.Asset_Request_ID, specification, Act.EmployeeID, newcomer);

            // Placeholders are filled from the action itself: %Employee_ID% becomes the newcomer's
            // ID, and %Name% becomes "Welcome", giving the subject "Welcome to the team".
            int mail = NewAction(VNAction.ActionTypeEnum.Email, Act.Name, "Welcome", Act.EmployeeID, newcomer, Act.EmailTo, "%Employee_ID%", Act.EmailFrom, "hr@example.org", Act.EmailSubject, "%Name% to the team");
            int done = NewAction(VNAction.ActionTypeEnum.Manual);
            SetExecStatus(done, Status.CompleteSuccess);
            // Its predecessor is already complete, so this help desk action can run, building a
            // ticket from TicketDefaultValues.
            int desk = NewAction(VNAction.ActionTypeEnum.HelpDesk, Act.PrevAction, done, Act.TicketDefaultValues, "102=A desk for Bob;State=Open");
            int starterTicket = Add(_helpDesk, HDTicket.DtsFields.Summary, "Set up a new starter", HDTicket.DtsFields.State, "Open");
            // TemplateTicketID makes the pass copy that ticket rather than build one from default
            // values.
            int starter = NewAction(VNAction.ActionTypeEnum.HelpDesk, Act.TemplateTicketID, starterTicket, Act.EmployeeID, newcomer);

            // One pass must handle every case set up above.
            Pass();

            Assert.AreEqual((int)UserAccount.Status.Inactive, GetL(_users, leaver, Usr.Status));
            Assert.AreEqual(0, GetL(_users, leaver, Usr.Can_Log_In));
            int[] leaverActions = ActionsOf(leaver, VNAction.EventTypeEnum.termination);
            Assert.AreEqual(1, leaverActions.Length);
            Assert.AreEqual("Collect the badge", Get(_actions, leaverActions[0], Act.Name));
            // A manual copy starts and then waits in progress.
            Assert.AreEqual(Status.InProgress, ExecStatus(leaverActions[0]));
            // The leaver's laptop is unallocated and marked Deprovisioning.
            Assert.AreEqual(0, GetL(_assets, laptop, Res.Allocated_To_Person));
            Assert.AreEqual((int)Asset.ProvisioningStatus.Deprovisioning, GetL(_assets, laptop, Res.ProvisioningStatus));
            // The printer has no allocation and no link, so it stays Provisioned.
            Assert.AreEqual((int)Asset.ProvisioningStatus.Provisioned, GetL(_assets, printer, Res.ProvisioningStatus), "an asset in use with no actions to run");

            int[] phoneActions = Store(_assets).Execute_GetIDs("SELECT [nActID] FROM [tblActRes] WHERE [nResID] = @p0", phone);
            Assert.AreEqual(1, phoneActions.Length);
            Assert.AreEqual("Wipe the phone", Get(_actions, phoneActions[0], Act.Name));
            Assert.AreEqual((int)Asset.ProvisioningStatus.Deprovisioning, GetL(_assets, phone, Res.ProvisioningStatus));

            // The stock monitor is allocated, not the specification asset.
            Assert.AreEqual(newcomer, GetL(_assets, stock, Res.Allocated_To_Person));
            Assert.AreEqual(1, GetL(_actions, request, Act.Fulfilled));
            Assert.AreEqual(stock, GetL(_actions, request, Act.Allocated_Asset_ID));

            // Exactly one mail: only the email action sends one.
            Assert.AreEqual(1, Mails().Count);
            Assert.AreEqual(newcomer.ToString(), Mails()[0]["tRecipients"]);
            Assert.AreEqual("hr@example.org", Mails()[0]["tFrom"]);
            Assert.AreEqual("Welcome to the team", Mails()[0]["tSubject"]);
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(mail));

            int ticket = GetL(_actions, desk, Act.TicketID);
            Assert.AreEqual("A desk for Bob", Get(_helpDesk, ticket, HDTicket.DtsFields.Summary));
            Assert.AreEqual("Open", Get(_helpDesk, ticket, HDTicket.DtsFields.State));
            // A help desk action stays in progress after creating its ticket, until the ticket
            // changes.
            Assert.AreEqual(Status.InProgress, ExecStatus(desk));
            int fromTemplate = GetL(_actions, starter, Act.TicketID);
            // A new ticket is created, so its ID differs from the template ticket's.
            Assert.AreNotEqual(starterTicket, fromTemplate);
            Assert.AreEqual("Set up a new starter", Get(_helpDesk, fromTemplate, HDTicket.DtsFields.Summary));
            // The copy's contact is the action's employee.
            Assert.AreEqual(newcomer, GetL(_helpDesk, fromTemplate, HDTicket.DtsFields.Contact));
        }

        [TestMethod()]
        public void LogOnlyModeChangesNothingTest()
        {
            // Switches the engine to LogOnly through tblSettings in the definitions store, before
            // the pass reads the setting.
            TestServer.Store(_server, "MqDef", VNDataStore.DataStoreType.cenDef).ExecuteNonQuery("INSERT INTO [tblSettings] ([tName], [tValue]) VALUES (@p0, @p1)", -1,
                ConfigurationItemManager.Setting.MqActionsMode.ToString(), ((int)ExecutableActions.ExecuteMode.LogOnly).ToString());
            int mail = NewAction(VNAction.ActionTypeEnum.Email, Act.EmailTo, "ann@example.org", Act.EmailFrom, "hr@example.org", Act.EmailSubject, "Hello");
            int desk = NewAction(VNAction.ActionTypeEnum.HelpDesk, Act.TicketDefaultValues, "102=A desk");
            // Employee 5 does not need to exist, because in this mode nothing reaches a directory
            // server.
            int disable = NewAction(VNAction.ActionTypeEnum.ADTask, Act.ADTask, global::MqHRITActionExec.Constants.ACTION_TASK_DISABLE_ACCOUNT, Act.EmployeeID, 5);

            Pass();

            // No mail and no ticket are written, yet all three actions are marked complete.
            Assert.AreEqual(0, Mails().Count);
            Assert.AreEqual(0, Store(_helpDesk).Execute_GetIDs("SELECT [nID] FROM [tblDts]").Length);
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(mail));
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(desk));
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(disable));
            // Each action type writes a "would have been" line to the engine's log file instead of
            // acting.
            string log = File.ReadAllText(global::MqHRITActionExec.MqLogToFile.LogFile);
            StringAssert.Contains(log, "Email would have been sent to ann@example.org");
            StringAssert.Contains(log, "Ticket would have been created in HD project with 102=A desk");
            StringAssert.Contains(log, "directory task 2 for the employee 5 would have been sent to the directory server");
        }

        [TestMethod()]
        public void DirectoryTaskWithoutItsDirectoryFailsTest()
        {
            int employee = Add(_users, Usr.Full_Name, "Ivy Joiner", Usr.UserName, "ivy");
            // No directory server is reachable, so creating the account fails.
            int create = NewAction(VNAction.ActionTypeEnum.ADTask, Act.ADTask, global::MqHRITActionExec.Constants.ACTION_TASK_CREATE_ACCOUNT, Act.EmployeeID, employee);
            // Waits on the account creation through PrevAction.
            int mail = NewAction(VNAction.ActionTypeEnum.Email, Act.PrevAction, create, Act.EmailTo, "ivy@example.org", Act.EmailFrom, "hr@example.org", Act.EmailSubject, "Your account");

            Pass();

            // The failed action stays new, so a later pass retries it.
            Assert.AreEqual(Status.NewAction, ExecStatus(create));
            // The mail stays new because its predecessor never completed.
            Assert.AreEqual(Status.NewAction, ExecStatus(mail));
            // The failure is written to the event log, not thrown to the test.
            StringAssert.Contains(File.ReadAllText(MqEventLog.LogFile), "LdapException");
        }

        [TestMethod()]
        public void HiringApprovalsDoneQueueTheProvisioningActionsTest()
        {
            int employee = Add(_users, Usr.Full_Name, "Jo Hire");
            Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.Provisioning, Act.Name, "Create the account");
            // A hiring approval already marked Done and left in progress by an earlier pass.
            int approval = NewAction(VNAction.ActionTypeEnum.Approval, Act.EmployeeID, employee, Act.EventType, (int)VNAction.EventTypeEnum.hiring, Act.State, (int)VNAction.StateEnum.Done);
            SetExecStatus(approval, Status.InProgress);

            Pass();

            // The approval completes, the provisioning template is copied for the employee, and
            // the employee becomes active.
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(approval));
            int[] queued = ActionsOf(employee, VNAction.EventTypeEnum.Provisioning);
            Assert.AreEqual(1, queued.Length);
            Assert.AreEqual("Create the account", Get(_actions, queued[0], Act.Name));
            Assert.AreEqual((int)UserAccount.Status.Active, GetL(_users, employee, Usr.Status));
        }

        [TestMethod()]
        public void ActionAfterUnfinishedActionStaysNewTest()
        {
            int first = NewAction(VNAction.ActionTypeEnum.Manual);
            SetExecStatus(first, Status.InProgress);
            // Its predecessor is still in progress, so this action must not run.
            int desk = NewAction(VNAction.ActionTypeEnum.HelpDesk, Act.PrevAction, first, Act.TicketDefaultValues, "102=A desk");

            Pass();

            Assert.AreEqual(Status.NewAction, ExecStatus(desk));
            // No ticket is created, so TicketID stays 0 and the help desk project stays empty.
            Assert.AreEqual(0, GetL(_actions, desk, Act.TicketID));
            Assert.AreEqual(0, Store(_helpDesk).Execute_GetIDs("SELECT [nID] FROM [tblDts]").Length);
        }

        [TestMethod()]
        public void ClosedTicketCompletesItsActionAndStartsTheNextTest()
        {
            int ticket = Add(_helpDesk, HDTicket.DtsFields.Summary, "Printer jam", HDTicket.DtsFields.State, "Open");
            // The action already holds the ticket's ID and its last seen state, Open.
            int desk = NewAction(VNAction.ActionTypeEnum.HelpDesk, Act.TicketID, ticket, Act.TicketState, "Open");
            SetExecStatus(desk, Status.InProgress);
            int mail = NewAction(VNAction.ActionTypeEnum.Email, Act.PrevAction, desk, Act.EmailTo, "ann@example.org", Act.EmailFrom, "hr@example.org", Act.EmailSubject, "Fixed");

            // First pass: the ticket is still open, so the action waits and the mail behind it is
            // not sent.
            Pass();
            Assert.AreEqual(Status.InProgress, ExecStatus(desk));
            Assert.AreEqual(0, Mails().Count);

            // Closing the ticket is the change the next pass should pick up.
            _helpDesk.Records.GetRecord(ticket).UpdateField(HDTicket.DtsFields.State, "Closed");
            Pass();

            // The second pass completes the help desk action, copies the ticket's new state onto
            // it, and sends the waiting mail in the same pass.
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(desk));
            Assert.AreEqual("Closed", Get(_actions, desk, Act.TicketState));
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(mail));
            Assert.AreEqual("Fixed", Mails()[0]["tSubject"]);
        }

        [TestMethod()]
        public void ManualAndApprovalActionsWaitUntilDoneTest()
        {
            int employee = Add(_users, Usr.Full_Name, "Cy Approver");
            int manual = NewAction(VNAction.ActionTypeEnum.Manual, Act.EmployeeID, employee);
            int approval = NewAction(VNAction.ActionTypeEnum.Approval, Act.EmployeeID, employee, Act.EventType, (int)VNAction.EventTypeEnum.Provisioning,
                Act.Voters_ID1, "%Employee_ID%", Act.Voters_ID2, "7");

            // First pass starts both actions; each then waits for its State to be set to Done.
            Pass();

            Assert.AreEqual(Status.InProgress, ExecStatus(manual));
            Assert.AreEqual(Status.InProgress, ExecStatus(approval));
            // Starting an approval also sets its Status field to 14 and marks it started.
            Assert.AreEqual(14, GetL(_actions, approval, Act.Status));
            Assert.AreEqual(1, GetL(_actions, approval, Act.ActionStarted));
            Assert.AreEqual(employee.ToString(), Get(_actions, approval, Act.Voters_ID1));
            Assert.AreEqual("7", Get(_actions, approval, Act.Voters_ID2));

            // A second pass with nothing changed leaves both actions in progress.
            Pass();
            Assert.AreEqual(Status.InProgress, ExecStatus(manual));
            Assert.AreEqual(Status.InProgress, ExecStatus(approval));

            // Marking both actions Done is what lets the third pass complete them.
            _actions.Records.GetRecord(manual).UpdateField(Act.State, (int)VNAction.StateEnum.Done);
            _actions.Records.GetRecord(approval).UpdateField(Act.State, (int)VNAction.StateEnum.Done);
            Pass();

            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(manual));
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(approval));
        }

        [TestMethod()]
        public void CommandActionRunsItsCommandLineTest()
        {
            string made = Path.Combine(_server, "made-by-command");
            // The command runs touch on a path with no spaces.
            int command = NewAction(VNAction.ActionTypeEnum.Command, Act.Command, "touch " + made);
            string quoted = Path.Combine(_server, "made by command");
            // The path contains spaces and is quoted, so it must reach touch as one argument.
            int quotedCommand = NewAction(VNAction.ActionTypeEnum.Command, Act.Command, "touch \"" + quoted + "\"");

            Pass();

            // The files may appear after Pass returns, so this polls up to 100 times at 100 ms,
            // about 10 seconds, before checking.
            for (int i = 0; i < 100 && !(File.Exists(made) && File.Exists(quoted)); i++)
            {
                Thread.Sleep(100);
            }
            Assert.IsTrue(File.Exists(made));
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(command));
            Assert.IsTrue(File.Exists(quoted), "a quoted argument is an argument, not the program");
            Assert.AreEqual(Status.CompleteSuccess, ExecStatus(quotedCommand));
        }

        [TestMethod()]
        public void ActionsAddedForUserOnceTest()
        {
            int employee = Add(_users, Usr.Full_Name, "Dee Hire");
            // The password mail template follows the account template through PrevAction.
            int account = Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.Provisioning, Act.Name, "Create the account");
            Template(VNAction.ActionTypeEnum.Email, VNAction.EventTypeEnum.Provisioning, Act.Name, "Send the password", Act.PrevAction, account);
            Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.termination, Act.Name, "Close the account");
            MqHRITActionExec engine = new MqHRITActionExec();

            // Called twice with the same employee and event; the second call must add nothing.
            engine.AddActionsToBeExecuted(Store(_assets).MQDataStore, Store(_actions).MQDataStore, employee, actionEventType.provisioning, _session.CenSessionApp);
            engine.AddActionsToBeExecuted(Store(_assets).MQDataStore, Store(_actions).MQDataStore, employee, actionEventType.provisioning, _session.CenSessionApp);

            int[] queued = ActionsOf(employee, VNAction.EventTypeEnum.Provisioning);
            // Two copies, not four, and none for the termination template.
            Assert.AreEqual(2, queued.Length);
            Assert.AreEqual("Create the account", Get(_actions, queued[0], Act.Name));
            // The copied mail points at the copied account action, not at the template it came
            // from.
            Assert.AreEqual(queued[0], GetL(_actions, queued[1], Act.PrevAction));
            Assert.AreEqual(0, ActionsOf(employee, VNAction.EventTypeEnum.termination).Length);
        }

        [TestMethod()]
        public void ActionsAddedForAssetSetItsProvisioningStatusTest()
        {
            int laptopType = Add(_assets, Res.Name, "Laptop", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            int mouseType = Add(_assets, Res.Name, "Mouse", Res.UsageType, (int)Asset.UsageEnum.AssetType);
            // Only the laptop type has a linked template; the mouse type has none.
            Link("tblActRes", Template(VNAction.ActionTypeEnum.Manual, VNAction.EventTypeEnum.Provisioning, Act.Name, "Image the laptop"), laptopType);
            int laptop = Add(_assets, Res.Name, "Laptop 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, laptopType);
            int mouse = Add(_assets, Res.Name, "Mouse 1", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, mouseType);
            MqHRITActionExec engine = new MqHRITActionExec();

            // Both assets are passed the Provisioned status for the provisioning event.
            engine.AddActionsToBeExecutedByResource(Store(_assets).MQDataStore, Store(_actions).MQDataStore, laptop, (int)Asset.ProvisioningStatus.Provisioned, actionEventType.provisioning, _session.CenSessionApp);
            engine.AddActionsToBeExecutedByResource(Store(_assets).MQDataStore, Store(_actions).MQDataStore, mouse, (int)Asset.ProvisioningStatus.Provisioned, actionEventType.provisioning, _session.CenSessionApp);

            int[] linked = Store(_assets).Execute_GetIDs("SELECT [nActID] FROM [tblActRes] WHERE [nResID] = @p0", laptop);
            Assert.AreEqual(1, linked.Length);
            Assert.AreEqual("Image the laptop", Get(_actions, linked[0], Act.Name));
            // An asset that received actions moves to Provisioning; the mouse had none, so it
            // keeps the Provisioned status it was given.
            Assert.AreEqual((int)Asset.ProvisioningStatus.Provisioning, GetL(_assets, laptop, Res.ProvisioningStatus));
            Assert.AreEqual((int)Asset.ProvisioningStatus.Provisioned, GetL(_assets, mouse, Res.ProvisioningStatus));
        }

        [TestMethod()]
        public void AssetRequestGeneratedTest()
        {
            int requester = Add(_users, Usr.Full_Name, "Eve Asker");
            int boss = Add(_users, Usr.Full_Name, "Fay Boss");
            // The phone type names the boss as request owner, sets %Submitter% as the level-1
            // approvers, and needs approval for asset requests.
            int phoneType = Add(_assets, Res.Name, "Phone", Res.UsageType, (int)Asset.UsageEnum.AssetType, Res.Asset_Request_Owner, boss, Res.Asset_Request_Level_1_Approvers, "%Submitter%",
                Res.Approval_Needed_For, (int)AssetType.ApprovalNeededFor.AssetRequest, Res.Allocation_Rule, (int)AssetType.RequestAllocationRuleType.RequestApproved, Res.Minimum_Approvers_Required, 1);
            // The boss submits a request for a phone allocated to the requester.
            int wanted = Add(_assets, Res.Name, "A phone for Eve", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.AssetType, phoneType, Res.Submitter, boss, Res.Allocated_To_Person, requester);

            VNAssetMgr manager = new VNAssetMgr();
            int request = manager.GenerateRequestAction(phoneType, wanted, Store(_assets).MQDataStore, _actions.MqProject, assetRequestType.request);

            Assert.IsTrue(request > 0);
            Assert.AreEqual((int)VNAction.UsageEnum.PAM, GetL(_actions, request, Act.UsageType));
            Assert.AreEqual((int)VNAction.ActionTypeEnum.Request, GetL(_actions, request, Act.ActionType));
            // The new request gets Status 14, the same value an approval gets when it starts.
            Assert.AreEqual(14, GetL(_actions, request, Act.Status));
            // %Submitter% becomes the boss's ID, since the boss submitted the wanted asset.
            Assert.AreEqual(boss.ToString(), Get(_actions, request, Act.Voters_ID1));
            Assert.AreEqual(boss, GetL(_actions, request, Act.Owner));
            // The request is made for the person the wanted asset is allocated to, not for its
            // submitter.
            Assert.AreEqual(requester, GetL(_actions, request, Act.EmployeeID));
            Assert.AreEqual(wanted, GetL(_actions, request, Act.Asset_Request_ID));
            // A second call makes a new request with a higher ID instead of reusing the first one.
            Assert.IsTrue(manager.GenerateRequestAction(phoneType, wanted, Store(_assets).MQDataStore, _actions.MqProject, assetRequestType.request) > request, "a second request by the same manager");
        }

        [TestMethod()]
        public void AssetRequestFulfilledTest()
        {
            int requester = Add(_users, Usr.Full_Name, "Gil Asker");
            int tablet = Add(_assets, Res.Name, "Tablet 3", Res.UsageType, (int)Asset.UsageEnum.Asset);
            int request = Add(_actions, Act.UsageType, (int)VNAction.UsageEnum.PAM, Act.ActionType, (int)VNAction.ActionTypeEnum.Request, Act.EmployeeID, requester);
            IMqCenApp app = _session.CenSessionApp;
            // The actions project is opened in the app before Fulfill, which works through the
            // app's current project.
            Assert.IsTrue(app.OpenProject(_actions.ID, false));
            string message = "";

            // message is passed by reference and receives the allocation text checked below.
            Assert.IsTrue(new VNAssetMgr().Fulfill(tablet, request, app, ref message));

            StringAssert.Contains(message, "The asset " + tablet + " is allocated");
            // Fulfilling allocates the tablet to the request's employee, marks the request
            // fulfilled, and records the tablet on it.
            Assert.AreEqual(requester, GetL(_assets, tablet, Res.Allocated_To_Person));
            Assert.AreEqual(1, GetL(_actions, request, Act.Fulfilled));
            Assert.AreEqual(tablet, GetL(_actions, request, Act.Allocated_Asset_ID));
            // The app's current project is still the actions project after Fulfill.
            Assert.AreEqual(_actions.ID, app.CurrentProject.ProjectID);
        }

        [TestMethod()]
        public void AssetRequestsFixedTest()
        {
            int submitter = Add(_users, Usr.Full_Name, "Hal Sender");
            int wanted = Add(_assets, Res.Name, "A chair", Res.UsageType, (int)Asset.UsageEnum.Asset, Res.Submitter, submitter);
            // The request names the wanted asset but has no Submitter of its own.
            int request = Add(_actions, Act.UsageType, (int)VNAction.UsageEnum.PAM, Act.ActionType, (int)VNAction.ActionTypeEnum.Request, Act.Asset_Request_ID, wanted);

            new MqHRITActionExec().FixAssetRequests(_session);

            // FixAssetRequests copies the wanted asset's submitter onto the request.
            Assert.AreEqual(submitter, GetL(_actions, request, Act.Submitter));
        }
    }
}
