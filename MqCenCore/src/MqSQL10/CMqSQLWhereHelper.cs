using System;
using System.Globalization;
using CyneZo;

namespace MqCenInt
{
    public interface IMqSQLWhereHelper
    {
        string FormatValue(string value, int dataType, int providerType, bool unquoted);
    }
}

namespace MqSQL10
{
    /// <summary>
    /// Values as literals in the WHERE conditions of SQL Server statements.
    /// </summary>
    public class CMqSQLWhereHelper : MqCenInt.IMqSQLWhereHelper
    {
        /// <summary>
        /// The value (text as the user's culture writes it) as a literal of its data type (a CyneZo
        /// DataType): CenDate gives the day as {ts 'yyyy-MM-dd 00:00:00'}, CenTime the time of day as
        /// 'HH:mm:ss', other dates {ts 'yyyy-MM-dd HH:mm:ss'}, numbers stay as they are and text is
        /// quoted. unquoted gives the formatted value without quotes or braces. "" when a date can't be
        /// read.
        /// </summary>
        public string FormatValue(string value, int dataType, int providerType, bool unquoted)
        {
            DataType type = (DataType)dataType;
            string text;
            string literal;
            if (type == DataType.CenDate || type == DataType.CenTime || type == DataType.Date || type == DataType.DateTimeUTC)
            {
                if (!DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date))
                {
                    return "";
                }
                text = type == DataType.CenDate ? date.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture)
                    : type == DataType.CenTime ? date.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                literal = type == DataType.CenTime ? "'" + text + "'" : "{ts '" + text + "'}";
            }
            else if (type == DataType.Numeric || type == DataType.RecordsID || type == DataType.SingleChoice)
            {
                text = literal = value ?? "";
            }
            else
            {
                text = value ?? "";
                literal = "'" + text.Replace("'", "''") + "'";
            }
            return unquoted ? text : literal;
        }
    }
}
