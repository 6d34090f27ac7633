using System;

namespace MqUtilsNET
{
    public static class VNDate
    {
        /// <summary>
        /// The local time of a Unix timestamp (seconds since 1970-01-01 UTC).
        /// </summary>
        public static DateTime UnixTimestampToDate(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }
    }
}
