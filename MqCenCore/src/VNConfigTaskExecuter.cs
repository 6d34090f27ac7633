using System;
using System.Collections.Generic;
using System.IO;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The tasks of the configuration program (VNConfig.exe) that the web API's VNConfig/RunTask asks for.
    /// </summary>
    public class VNConfigDefinitions
    {
        public enum Task
        {
            ExecuteHealthChecks = 1
        }
    }

    /// <summary>
    /// Runs a task of the configuration program: VNConfig.exe /task:&lt;task&gt;, where it is installed.
    /// </summary>
    public static class VNConfigTaskExecuter
    {
        /// <summary>
        /// Starts the configuration program for the task; text gets what was done. False when the program
        /// is not installed (or could not start), so that the caller runs the task itself.
        /// </summary>
        public static bool RunTask(VNConfigDefinitions.Task task, MqCensusSessionCore session, ref string text)
        {
            string exePath = VNProcess.GetCurrentVNConfigProcessPath();
            if (!File.Exists(exePath))
            {
                MqEventLog.LogInformation("VNConfigTaskExecuter: " + exePath + " is not installed; task " + task + " is left to the caller.");
                return false;
            }
            bool started = new VNConfig(exePath) { TaskID = (int)task }.Run();
            if (started)
            {
                text += "Started " + task + " in " + VNProcess.VNCONFIG_EXE + ".\n";
            }
            return started;
        }
    }

    /// <summary>
    /// The health of the computers' imports (the rules importing computers, EntityType COMPUTER).
    /// </summary>
    public class BRAVOVIOComputerHealthMonitor
    {
        private readonly MqCensusSessionCore _session;

        public BRAVOVIOComputerHealthMonitor(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Logs a warning for each enabled computers' rule that is due and last ran more than a day ago;
        /// nothingToDo is set when there is no enabled rule.
        /// </summary>
        public void ExecuteChecks(ref bool nothingToDo)
        {
            List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.COMPUTER, ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10, _session);
            nothingToDo = rules.Count == 0;
            foreach (ImportRule rule in rules)
            {
                DateTime lastRun = rule.ScheduledTask.LastRun;
                if (rule.IsTimeToRun() && lastRun < DateTime.Now.AddDays(-1))
                {
                    MqEventLog.LogWarning("Health check: the computers' import " + rule + " has not run since " + (lastRun == DateTime.MinValue ? "it was made" : lastRun.ToString()) + ".");
                }
            }
        }
    }
}
