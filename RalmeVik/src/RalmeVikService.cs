using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace RalmeVik
{
    /// <summary>
    /// This class is the main class for the VIZOR Integrations Service
    /// </summary>
    public partial class RalmeVikService : ServiceBase
    {
        #region SERVICE WINDOWS API
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a status update failed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// Values equal the Win32 service state codes passed to the Service Control Manager;
        /// renumbering them would report wrong states.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Sequential layout keeps the field order of the native SERVICE_STATUS structure, which
        /// the marshaller relies on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };
        #endregion

        /// <summary>
        /// Most of the execution time of the service is determined by the INTEGRATIONS_CHECK_INTERVAL_MINUTES constant
        /// The executer will be called based on this value.
        /// </summary>
        private const int INTEGRATIONS_CHECK_INTERVAL_MINUTES = 1;

        /// <summary>
        /// The timer object that calls the method to execute all tasks
        /// </summary>
        private static System.Timers.Timer timer = new System.Timers.Timer();

        public RalmeVikService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This method is the start of the service, we start the timer to call the ExecuteAll method using the timer and the interval 
        /// defined
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Update the service state to Start Pending.  
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
                // The wait hint is in milliseconds: 100000 ms gives the Service Control Manager
                // 100 s before a pending start looks hung.
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(ServiceHandle, ref serviceStatus);

                // 1 minute × 60 × 1000 = 60000 ms between ticks.
                timer = new System.Timers.Timer(INTEGRATIONS_CHECK_INTERVAL_MINUTES * 60 * 1000);
                timer.Elapsed += new System.Timers.ElapsedEventHandler(ExecuteAllIntegrations);
                timer.Start();

                // Update the service state to Running.  
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// This method creates a new instance of the executer to run all the tasks that the service is responsible to run.
        ///  It will keep the service waiting until it finish all tasks.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private static void ExecuteAllIntegrations(object source, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on pool threads. Stopping it here keeps a pass
            // longer than one interval from overlapping the next, and the next pass starts one
            // interval after this one ends.
            timer.Stop();

            ServiceTasksExecuter executer = new ServiceTasksExecuter();
            executer.ExecuteAll();

            timer.Start();
        }

        /// <summary>
        /// This method is used to stop the service and update the service state vector.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                ServiceStatus serviceStatus = new ServiceStatus();
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
                serviceStatus.dwWaitHint = 100000;
                SetServiceStatus(ServiceHandle, ref serviceStatus);

                // Only stops further ticks; a pass already running is not waited for.
                timer.Stop();

                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                SetServiceStatus(ServiceHandle, ref serviceStatus);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
        }
    }
}
