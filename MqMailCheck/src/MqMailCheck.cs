/*
 * Runs as a Windows service driven by two independent timers. The read timer fires every
 * RefreshTime minutes and starts an IncomingMailMonitor. The send timer fires every SENDTIME
 * minutes and sends mail for all projects. OnStart opens a trusted session only to read the
 * refresh setting and create the timers, while each tick opens its own session from the service
 * logon info file. Each handler stops its timer during a pass and restarts it afterwards, so
 * passes of one kind do not overlap, and a static RunningState is handed to every monitor and
 * cleared by OnStop.
 */
using MqCenCore;
using MqCenCore.VIZORServices;
using MqRulesNET;
using MqUtilsNET;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace MqMailCheck
{
    public class MqMailCheck : ServiceBase, IMqServiceControl
    {
        private System.ComponentModel.Container components;
        /// <summary>
        /// Preassigned so OnStop can call Stop even when OnStart never replaced it, for example
        /// when RefreshTime is 0.
        /// </summary>
        static private System.Timers.Timer _timer = new System.Timers.Timer();
        static private System.Timers.Timer _timerSend = new System.Timers.Timer();
        /// <summary>
        /// In minutes; 10 gives a 600,000 ms send interval.
        /// </summary>
        public const int SENDTIME = 10;

        static private RunningState _runningState = new RunningState();

        public MqMailCheck()
        {
            InitializeComponent();
            this.ServiceName = MqMailCheckService.ServiceName;
            MqEventLog.Source = MqMailCheckService.ServiceName;
        }
        private static void Main()
        {
            ServiceBase.Run(new MqMailCheck());
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// If the trusted session does not open, no timers are created and the service keeps
        /// running without doing any work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {


                MqCensusSessionCore session = new MqCensusSessionCore();

                VNLogonInfoFile c = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(c.User, c.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    // Used when reading RefreshTime throws; a value of 0 or less leaves the read
                    // timer uncreated.
                    int refreshMinutes = 2;
                    try
                    {
                        refreshMinutes = MqUtilsNET.MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.RefreshTime));
                    }
                    catch (Exception msgEx)
                    {
                        MqEventLog.LogError(msgEx);
                    }
                    if (refreshMinutes > 0)
                    {
                        // Minutes to milliseconds: 2 gives 120,000 ms.
                        _timer = new System.Timers.Timer(refreshMinutes * 60 * 1000);
                        _timer.Elapsed += new ElapsedEventHandler(ExecuteTimer);
                        _timer.Start();
                    }
                    // The queued mail is sent every SENDTIME minutes.
                    _timerSend = new System.Timers.Timer(SENDTIME * 60 * 1000);
                    _timerSend.Elapsed += new ElapsedEventHandler(ExecuteSendTimer);
                    _timerSend.Start();
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Elapsed is raised on pool threads, so stopping first keeps the next tick from starting a
        /// second pass while a slow one is still running.
        /// </summary>
        private static void ExecuteTimer(object source, ElapsedEventArgs e)
        {
            _timer.Stop();

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();

                VNLogonInfoFile c = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(c.User, c.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    IncomingMailMonitor monitor = new IncomingMailMonitor();

                    // Set before Start so the monitor sees the service as running; OnStop clears
                    // it.
                    _runningState.Running = true;

                    monitor.ParentThread = _runningState;

                    monitor.Start();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // Outside the try, so the timer restarts even after a failed pass.
            GC.Collect();
            _timer.Start();
        }

        private static void ExecuteSendTimer(object source, ElapsedEventArgs e)
        {
            // Stopped during a pass, as the read timer is.
            _timerSend.Stop();
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile c = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(c.User, c.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    new SendMail(session).SendAllProjects();
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            _timerSend.Start();
        }

        /// <summary>
        /// Clearing the flag makes the RunningState held by monitors report the service as stopped.
        /// </summary>
        protected override void OnStop()
        {
            _timer.Stop();
            _timerSend.Stop();
            _runningState.Running = false;
        }

        /// <summary>
        /// Stops the service through the Service Control Manager, which then calls OnStop.
        /// </summary>
        void IMqServiceControl.StopService()
        {
            MqEventLog.LogError("Stopping " + ServiceName + " service because an exception occured.");
            ServiceController sc = new ServiceController(ServiceName);
            sc.Stop();
        }
    }

    internal class RunningState : IMqServiceThread
    {
        public bool Running { get; set; }
    }
}
