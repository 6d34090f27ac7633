using System;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A task that runs every so often, as a configuration item says: Enabled (1 = yes), Interval in
    /// IntervalUnits (0 minutes, 1 hours, 2 days), LastRun, and RunNow to run it at the next check.
    /// </summary>
    public class ScheduledTask
    {
        public enum IntervalUnitsEnum
        {
            Minutes = 0,
            Hours = 1,
            Days = 2
        }

        public ScheduledTask(VNProject configurationProject, int recordID)
        {
            DtsRecord = configurationProject.Records.GetRecord(recordID, false);
        }

        public ScheduledTask(VNProject configurationProject, ConfigurationItem.RecordIDs recordID) : this(configurationProject, (int)recordID)
        {
        }

        public DtsRecord DtsRecord { get; }

        public YesNo.Values Enabled => DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.Enabled);

        public DateTime LastRun => DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun);

        public bool RunNow => DtsRecord.GetFieldValueYN(ConfigurationItem.DtsFields.RunNow) == YesNo.Values.Yes;

        public int IntervalInMinutes
        {
            get
            {
                int interval = DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Interval);
                switch ((IntervalUnitsEnum)DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.IntervalUnits))
                {
                    case IntervalUnitsEnum.Hours:
                        return interval * 60;
                    case IntervalUnitsEnum.Days:
                        return interval * 60 * 24;
                    default:
                        return interval;
                }
            }
        }

        /// <summary>
        /// Asked to run now, or enabled and its interval past since the last run (or never run).
        /// </summary>
        public bool IsTimeToRun()
        {
            return RunNow || (Enabled == YesNo.Values.Yes && DateTime.Now >= LastRun.AddMinutes(IntervalInMinutes));
        }

        /// <summary>
        /// Records the run: now is the last run, and a request to run now is done.
        /// </summary>
        public void FinishRun()
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.LastRun, DateTime.Now);
            values.Add(ConfigurationItem.DtsFields.RunNow, (int)YesNo.Values.No);
            DtsRecord.Update(values);
        }

        /// <summary>
        /// A task with an interval is enabled, one without is not.
        /// </summary>
        public void SetEnabledFromInterval()
        {
            int enabled = DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Interval) > 0 ? (int)YesNo.Values.Yes : (int)YesNo.Values.No;
            if (enabled != DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled))
            {
                DtsRecord.UpdateField(ConfigurationItem.DtsFields.Enabled, enabled);
            }
        }

        /// <summary>
        /// Runs the task when it is time, and records the run when the task says it succeeded.
        /// </summary>
        public bool ExecuteIfTimeToRun(Func<MqCensusSessionCore, bool> task)
        {
            if (!IsTimeToRun())
            {
                return false;
            }
            bool done = task(DtsRecord.Session);
            if (done)
            {
                FinishRun();
            }
            return done;
        }
    }
}
