using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MqUtilsNET
{
    /// <summary>
    /// The machine's processes as the importers see them: how busy the processors are, where the
    /// configuration program (VNConfig.exe, which runs one task on one file) is installed, and the
    /// start of other programs.
    /// </summary>
    public class VNProcess
    {
        public const string VNCONFIG_EXE = "VNConfig.exe";

        /// <summary>
        /// The processors' use in percent over half a second; 0 when the machine doesn't say.
        /// </summary>
        public static float GetCPU()
        {
            try
            {
                using (PerformanceCounter counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                {
                    counter.NextValue();
                    Thread.Sleep(500);
                    return counter.NextValue();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Debug);
                return 0;
            }
        }

        public static string GetCurrentVNConfigProcessPath()
        {
            return Path.Combine(BRAVOVIOInstallationPaths.InstallationFolder(), VNCONFIG_EXE);
        }

        /// <summary>
        /// Starts the program with the arguments, at the priority given, and with waitForExit waits
        /// until it ends (at most timeoutMilliseconds when above 0). A program that isn't there is
        /// not started: false, with that logged.
        /// </summary>
        public bool RunCommand(string fileName, string arguments, bool useShellExecute, bool waitForExit, int timeoutMilliseconds = 0,
            ProcessPriorityClass priority = ProcessPriorityClass.Normal)
        {
            if (!File.Exists(fileName))
            {
                MqEventLog.LogWarning("The program " + fileName + " is not there; it was not started.");
                return false;
            }
            MqEventLog.LogInformation("Starting " + fileName + " " + arguments);
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = useShellExecute, CreateNoWindow = true }))
            {
                if (priority != ProcessPriorityClass.Normal && !process.HasExited)
                {
                    process.PriorityClass = priority;
                }
                if (waitForExit)
                {
                    if (timeoutMilliseconds > 0)
                    {
                        process.WaitForExit(timeoutMilliseconds);
                    }
                    else
                    {
                        process.WaitForExit();
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The configuration program, run as a worker for one task on one file:
    /// VNConfig.exe /task:&lt;TaskID&gt; /file:"&lt;file&gt;" [/debug].
    /// </summary>
    public class VNConfig
    {
        private readonly string _exePath;

        public VNConfig(string exePath)
        {
            _exePath = exePath;
        }

        public int TaskID { get; set; }
        public bool Debug { get; set; }

        /// <summary>
        /// Starts the program for the file; false, with the reason logged, when it could not start.
        /// </summary>
        public bool RunWithFileArgument(string filePath)
        {
            return Start("/task:" + TaskID + " /file:\"" + filePath + "\"" + (Debug ? " /debug" : ""));
        }

        /// <summary>
        /// Starts the program for its task alone: VNConfig.exe /task:&lt;TaskID&gt; [/debug].
        /// </summary>
        public bool Run()
        {
            return Start("/task:" + TaskID + (Debug ? " /debug" : ""));
        }

        private bool Start(string arguments)
        {
            try
            {
                MqEventLog.LogInformation("Starting " + _exePath + " " + arguments);
                return Process.Start(new ProcessStartInfo(_exePath, arguments) { UseShellExecute = false }) != null;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }
}

namespace MqUtilsNET
{
    public static class BRAVOVIOVersion
    {
        /// <summary>
        /// The program's version: that of the program that runs, else of this library.
        /// </summary>
        public static string GetVersion()
        {
            return (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(BRAVOVIOVersion).Assembly).GetName().Version.ToString();
        }
    }
}
