using System;
using System.Configuration;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The hours in which people work with the program, when background work of a kind goes slower so
    /// as not to load it: each day, from the first hour to the last that the application
    /// setting "WorkingHours.{kind}" gives as "from-to" ("8-18", its default, is 8:00 to 18:00); a
    /// setting without two hours, such as an empty one, gives no working hours.
    /// </summary>
    public class WorkingHours
    {
        public const string SETTING_PREFIX = "WorkingHours.";
        public const string DEFAULT_HOURS = "8-18";

        public enum Type
        {
            Maintenance
        }

        private readonly int _from;
        private readonly int _to;

        public WorkingHours(Type type)
        {
            string[] hours = (ConfigurationManager.AppSettings[SETTING_PREFIX + type] ?? DEFAULT_HOURS).Split('-');
            if (hours.Length == 2)
            {
                _from = MqCenUtils.IfNullL(hours[0].Trim());
                _to = MqCenUtils.IfNullL(hours[1].Trim());
            }
        }

        public bool IsNowWorkingTime()
        {
            DateTime now = DateTime.Now;
            return now.Hour >= _from && now.Hour < _to;
        }
    }
}
