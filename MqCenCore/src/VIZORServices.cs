namespace MqCenCore.VIZORServices
{
    /// <summary>
    /// The names the mail service is installed and started under.
    /// </summary>
    public static class MqMailCheckService
    {
        public const string ServiceName = "MqMailCheck";
        public const string DisplayName = "Mail Check Service";
    }

    /// <summary>
    /// A service that can be told to stop itself.
    /// </summary>
    public interface IMqServiceControl
    {
        void StopService();
    }
}

namespace MqCenCore
{
    /// <summary>
    /// The thread of a service that started a piece of work: the work goes on while it is Running.
    /// </summary>
    public interface IMqServiceThread
    {
        bool Running { get; }
    }
}
