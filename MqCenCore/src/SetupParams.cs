namespace MqCenCore
{
    public class SetupParams
    {
        /// <summary>
        /// Set when the daily task of the service runs the set-up, rather than an administrator.
        /// </summary>
        public bool ExecutedFromDailyTask { get; set; }
        public bool IgnoreWorkingTime { get; set; }
    }
}
