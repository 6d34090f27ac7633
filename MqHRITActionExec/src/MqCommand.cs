/*
 * Runs the command line configured on an action as an external process. HandleRunCommand resolves
 * macros in the action's Command text and writes a log line in Logging or Both mode. In Manual or
 * Both mode it passes the text to RunCommand, which splits it into an executable and an argument
 * string and starts a hidden process without waiting for it to finish. The action is then marked
 * successful and saved; any exception, including one rethrown by RunCommand, makes the handler
 * return false without saving.
 */
using System;
using MqUtilsNET;
using MqCenCore;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MqHRITActionExec
{
    class MqCommand
    {
        //---------------------------------------------------------------------
        // "Run Command" action handling
        //---------------------------------------------------------------------
        //a return of true means the record was saved okay. Don't mess with outside variables
        public bool HandleRunCommand(MqCenX20.IMqCenApp cenApp, MqCenX20.CMqProject actionsProject, VNAction actTemp, MqDBTools404.CMqDataStore actionsDB, MqCenCore.ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                // Recorded before macro resolution, so the resolution time is part of the measured
                // run.
                actTemp.ExecStart = DateTime.Now;

                string strCommand = actTemp.Command;
                MqMacroHelper helper = new MqMacroHelper();
                strCommand = helper.ResolveMacros(strCommand, false, actTemp.ID, actionsProject, cenApp);

                MqUtilsNET.MqEventLog.LogInformation("Running Action ID:" + actTemp.ID + " with Command: " + strCommand, MqUtilsNET.MqEventLog.EventLogLevel.Detail);
                //in log file mode - create log entry
                if (execMode == ExecutableActions.ExecuteMode.Logging || execMode == ExecutableActions.ExecuteMode.Both)
                {
                    MqLogToFile oLogger = new MqLogToFile(cenApp);
                    //write a log file
                    oLogger.LogAction("Running Action "
                        + actTemp.ID
                        + " in log mode - Command would have been executed: " + strCommand);
                }

                //in manual mode - run command
                if (execMode == ExecutableActions.ExecuteMode.Manual || execMode == ExecutableActions.ExecuteMode.Both)
                {
                    // Returns as soon as the process has started, so Success below means the
                    // command was launched, not that it completed or exited cleanly.
                    RunCommand(strCommand);
                }

                // Set in every mode, including Logging-only, where nothing was executed.
                actTemp.ExecStatus = ExecutableActionBase.ExecutionStatusEnum.Success;
                actTemp.ExecEnd = DateTime.Now;

                return actTemp.Save(actionsDB);
            }
            catch (Exception x)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(x));
                return false;
            }
        }

        public void RunCommand(string commandLine)
        {
            try
            {
                // Matches a double-quoted segment at the very start of the text, stopping at the
                // first closing quote. For "\"my tool.exe\" -a 1" the match is "\"my tool.exe\"",
                // quotes included.
                Regex argreg = new Regex(@"\A\"".*?\""", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                Match match = argreg.Match(commandLine.TrimStart());

                string filename;
                string args;
                if (match.Success)
                {
                    filename = match.Value;
                    // The arguments are the command line with the matched quoted text removed; in
                    // the example above that leaves " -a 1", leading space included.
                    args = commandLine.Replace(filename, string.Empty);
                }
                else
                {
                    // Without a leading quote the text splits at the first space only: "tool.exe
                    // -a 1" gives "tool.exe" and "-a 1", and "tool.exe" alone gives empty
                    // arguments.
                    string[] parts = commandLine.Split(new char[] { ' ' }, 2);
                    filename = parts[0];
                    if (parts.Length > 1)
                        args = parts[1];
                    else
                        args = string.Empty;
                }

                MqUtilsNET.MqEventLog.LogInformation("Calling exec on file " + filename + " with args " + args);
                Process ps = new Process();
                ps.StartInfo.FileName = filename;
                ps.StartInfo.Arguments = args;
                ps.StartInfo.CreateNoWindow = true;
                // Redirecting standard output requires UseShellExecute to be false in .NET.
                ps.StartInfo.UseShellExecute = false;
                ps.StartInfo.RedirectStandardOutput = true;
                ps.StartInfo.CreateNoWindow = true;
                ps.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ps.Start();
                // Starts asynchronous reading of the redirected output; no OutputDataReceived
                // handler is attached here, and the method returns without waiting for the process
                // to exit.
                ps.BeginOutputReadLine();
            }
            catch (Exception x)
            {
                MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(x));
                // Rethrown after logging so HandleRunCommand's catch returns false and skips
                // saving the action.
                throw;
            }
        }

    }
}
