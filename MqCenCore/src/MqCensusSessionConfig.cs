namespace MqCenCore
{
    /// <summary>
    /// The kinds of message a run writes to its configuration item: notifications go to its first log
    /// (Log, Total_*), confirmations of what it did to its second (Log2, Total_*2).
    /// </summary>
    public static class MqCensusSessionConfig
    {
        public const int NOTIFICATION_TYPE = 1;
        public const int CONFIRMATION_MSG_TYPE = 2;
    }
}
