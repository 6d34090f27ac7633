/*
 * Carries out one directory action for an employee and records the outcome on the action.
 * HandleADTask logs in the log modes, and in the action modes resolves the Command's macros and
 * calls RunTask. LogEvenIfDisabled does both. It then marks the action complete with start and end
 * times and saves it, while any exception is logged and yields false without a save. RunTask
 * either creates the account or finds the existing one with Find, then applies the task's change.
 */
using System;
using System.DirectoryServices;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;

namespace MqHRITActionExec
{
    /// <summary>
    /// Directory tasks (ADTask actions: Constants.ACTION_TASK_...) on the employee's account (its
    /// sAMAccountName his UserName) in the directory of the domain this host is joined to, bound as the
    /// service's account. The task's value (the distinguished name of the OU the account is made in or
    /// moved to, a group's name, the password, the home folder) is the action's Command, its macros
    /// resolved. The log modes only log.
    /// </summary>
    class MqActiveDirectory
    {
        public bool HandleADTask(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                actTemp.ExecStart = DateTime.Now;
                string task = "directory task " + actTemp.ADTask + " for the employee " + actTemp.EmployeeID;
                // In LogOnly nothing reaches the directory, yet the action is still marked
                // CompleteSuccess below.
                if (execMode == ExecutableActions.ExecuteMode.LogOnly || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - the " + task + " would have been sent to the directory server");
                }
                if (execMode == ExecutableActions.ExecuteMode.Actions || execMode == ExecutableActions.ExecuteMode.LogEvenIfDisabled)
                {
                    string value = new MqMacroHelper().ResolveMacros(actTemp.Command, false, actTemp.ID, actionsProject, cenApp);
                    RunTask(actTemp.ADTask, actTemp.Project.Session.UserAccounts.Get(actTemp.EmployeeID), value);
                    MqEventLog.LogInformation("Action " + actTemp.ID + ": the " + task + " is done in the directory", MqEventLog.EventLogLevel.Always);
                }
                actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.CompleteSuccess;
                actTemp.ExecEnd = DateTime.Now;
                // The caller gets the save's result, so a directory change that went through can
                // still be reported as false.
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        private static void RunTask(int task, UserAccount employee, string value)
        {
            DirectoryEntry domain = new DirectoryEntry();
            string name = employee.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.UserName);
            if (task == Constants.ACTION_TASK_CREATE_ACCOUNT)
            {
                // An empty value puts the new account in the CN=Users container. Otherwise value
                // is the OU's distinguished name.
                DirectoryEntry container = value == "" ? domain.Children.Find("CN=Users") : new DirectoryEntry("LDAP://" + value);
                // The CN is the employee's display name, and sAMAccountName is the only property
                // set here.
                DirectoryEntry created = container.Children.Add("CN=" + employee.Name, "user");
                created.Properties["sAMAccountName"].Value = name;
                created.CommitChanges();
                return;
            }
            // Every other task needs the existing account. Find throws when there is none, and
            // HandleADTask turns that into false.
            DirectoryEntry account = Find(domain, "person", name);
            switch (task)
            {
                case Constants.ACTION_TASK_DISABLE_ACCOUNT:
                case Constants.ACTION_TASK_ENABLE_ACCOUNT:
                    // Only bit 2 changes: 512 becomes 514 on disable and 514 becomes 512 on
                    // enable, with all other bits kept.
                    int flags = (int)account.Properties["userAccountControl"].Value;
                    // 2: ADS_UF_ACCOUNTDISABLE
                    account.Properties["userAccountControl"].Value = task == Constants.ACTION_TASK_DISABLE_ACCOUNT ? flags | 2 : flags & ~2;
                    break;
                case Constants.ACTION_TASK_DELETE_ACCOUNT:
                    // DeleteTree removes the account with any child objects and needs no
                    // CommitChanges.
                    account.DeleteTree();
                    return;
                case Constants.ACTION_TASK_ASSIGN_TO_OU:
                    // MoveTo takes effect at once, so this case returns before the CommitChanges
                    // at the end.
                    account.MoveTo(new DirectoryEntry("LDAP://" + value));
                    return;
                case Constants.ACTION_TASK_ADD_TO_GROUP:
                case Constants.ACTION_TASK_REMOVE_FROM_GROUP:
                    DirectoryEntry group = Find(domain, "group", value);
                    // Membership lives in the group's member attribute as the account's
                    // distinguished name. So the group, not the account, is committed.
                    object member = account.Properties["distinguishedName"].Value;
                    if (task == Constants.ACTION_TASK_ADD_TO_GROUP)
                        group.Properties["member"].Add(member);
                    else
                        group.Properties["member"].Remove(member);
                    group.CommitChanges();
                    return;
                case Constants.ACTION_TASK_CHANGE_PWD:
                case Constants.ACTION_TASK_RESET_PWD:
                    account.Invoke("SetPassword", value);
                    // A reset password is changed by the employee at his next logon.
                    if (task == Constants.ACTION_TASK_RESET_PWD)
                        account.Properties["pwdLastSet"].Value = 0;
                    break;
                case Constants.ACTION_TASK_SET_HOME_DIR:
                    account.Properties["homeDirectory"].Value = value;
                    break;
                default:
                    // An unknown task throws, so HandleADTask returns false and the action is not
                    // saved.
                    throw new NotSupportedException("No directory task " + task);
            }
            account.CommitChanges();
        }

        /// <summary>
        /// The directory's object of that category (person, group) whose sAMAccountName is name.
        /// </summary>
        private static DirectoryEntry Find(DirectoryEntry domain, string category, string name)
        {
            SearchResult found = new DirectorySearcher(domain, "(&(objectCategory=" + category + ")(sAMAccountName=" + name + "))").FindOne();
            // FindOne gives the first match, and no match becomes an exception naming the category
            // and name.
            return found?.GetDirectoryEntry() ?? throw new InvalidOperationException("No " + category + " " + name + " in the directory");
        }
    }
}
