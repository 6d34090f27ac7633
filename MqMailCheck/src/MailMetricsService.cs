/*
 * Declares an empty internal MailMetricsService class with only a constructor.
 */
using MqCenCore;

namespace MqMailCheck
{
    internal class MailMetricsService
    {
        public MailMetricsService()
        {
        }
    }
}
