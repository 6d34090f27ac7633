using System;
using System.Globalization;

namespace MqUtilsNET
{
    /// <summary>
    /// Conversions of database and user values that never throw: null, DBNull and values that cannot be
    /// converted give the type's empty value.
    /// </summary>
    public static class MqCenUtils
    {
        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || value.ToString().Length == 0;
        }

        public static string IfNull(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            return value.ToString();
        }

        public static int IfNullL(object value)
        {
            try
            {
                switch (value)
                {
                    case null:
                    case DBNull _:
                        return 0;
                    case bool b:
                        return b ? 1 : 0;
                    case string s:
                        if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                        {
                            return i;
                        }
                        if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        {
                            return Convert.ToInt32(d);
                        }
                        return 0;
                    case IConvertible c:
                        return Convert.ToInt32(c, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        public static bool IfNullBoolean(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return false;
                case bool b:
                    return b;
                case string s:
                    s = s.Trim().ToLowerInvariant();
                    if (s == "true" || s == "yes" || s == "y" || s == "on")
                    {
                        return true;
                    }
                    return IfNullL(s) != 0;
            }
            return IfNullL(value) != 0;
        }

        public static DateTime IfNullDate(object value)
        {
            switch (value)
            {
                case DateTime d:
                    return d;
                case DateTimeOffset o:
                    return o.DateTime;
                case string s:
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                        || DateTime.TryParse(s, out parsed))
                    {
                        return parsed;
                    }
                    break;
            }
            return new DateTime(0);
        }

        public static decimal IfNullCurrency(object value)
        {
            try
            {
                switch (value)
                {
                    case null:
                    case DBNull _:
                        return 0m;
                    case string s:
                        return decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
                    case IConvertible c:
                        return Convert.ToDecimal(c, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }
            return 0m;
        }

        /// <summary>
        /// Makes a SQL Server identifier: tName gives [tName] and a]b gives [a]]b]. A name that is already
        /// bracketed is returned as it is.
        /// </summary>
        public static string BracketString(string name)
        {
            if (name == null)
            {
                return "[]";
            }
            string trimmed = name.Trim();
            if (trimmed.Length > 1 && trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                return trimmed;
            }
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
