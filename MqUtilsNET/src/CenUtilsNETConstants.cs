namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        /// <summary>
        /// Dates as text in SQL Server's CONVERT style 109 (mon dd yyyy hh:mi:ss:mmmAM), the style that
        /// MqCenUtils.FormatValue is given with them.
        /// </summary>
        public const string DATETIME_OUTPUT_FORMAT = "MMM dd yyyy hh:mm:ss:ffftt";
    }
}
