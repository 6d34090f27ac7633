using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ADODB;
using MqDBTools404;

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

        public static string IfNull(this object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            return value.ToString();
        }

        public static int IfNullL(this object value)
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

        public static DateTime IfNullDate(this object value)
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

        /// <summary>
        /// The date of the value; a text is read in the format given, else as IfNullDate reads it.
        /// </summary>
        public static DateTime IfNullDate(object value, string format)
        {
            if (value is string s && !string.IsNullOrEmpty(format) &&
                DateTime.TryParseExact(s.Trim(), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            {
                return parsed;
            }
            return IfNullDate(value);
        }

        /// <summary>
        /// Whether the text is a number, such as 12 or -3.5.
        /// </summary>
        public static bool IsNumeric(this string value)
        {
            return double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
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

        /// <summary>
        /// The value for a URL or a "name=value;name=value" list: every character that could end the
        /// value is escaped (%3B for ';', %3D for '=').
        /// </summary>
        public static string URLEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// A date, given as text in the CONVERT style (such as 109, CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT),
        /// as a SQL literal for the provider: CONVERT(DATETIME, 'text', style) for SQL Server (provider 1).
        /// unquoted gives the text alone.
        /// </summary>
        public static string FormatValue(string value, int style, int providerType, bool unquoted)
        {
            if (unquoted)
            {
                return value ?? "";
            }
            string text = "'" + (value ?? "").Replace("'", "''") + "'";
            return providerType == 1 ? "CONVERT(DATETIME, " + text + ", " + style + ")" : text;
        }

        /// <summary>
        /// The next ID for a new row of the table: the highest value of the field plus one.
        /// </summary>
        public static int GetNewID(Connection connection, string tableName, string fieldName)
        {
            string where = "";
            return new CMQADOUtilities().GetMaxID(ref connection, ref tableName, ref fieldName, ref where) + 1;
        }

        /// <summary>
        /// A secret the program stored protected (a password of a proxy or of a connection): the text
        /// protected with the machine's data protection (DPAPI, DataProtectionScope.LocalMachine), in
        /// base 64. Empty, with the reason logged, when it can't be read that way.
        /// </summary>
        public static string Decrypt(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
            {
                return "";
            }
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("A protected value could not be read: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// The text with {0}, {1}, ... replaced by the values; other braces stay as they are.
        /// </summary>
        public static string FormatString(string format, string[] values)
        {
            return Regex.Replace(format ?? "", @"\{(\d+)\}", m =>
            {
                int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                return values != null && index < values.Length ? values[index] : m.Value;
            });
        }

        /// <summary>
        /// Whether the recordset has a field (column) of that name, compared without case.
        /// </summary>
        public static bool FieldExistsInRec(this Recordset recordset, string fieldName)
        {
            foreach (Field field in recordset.Fields)
            {
                if (string.Equals(field.Name, fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    
        /// <summary>
        /// The text as the content of a grid's XML cell: markup characters escaped, line breaks as
        /// &lt;br&gt;.
        /// </summary>
        public static string EncodeXMLValueForDataGrid(this string value)
        {
            return System.Security.SecurityElement.Escape(VNString.EncodeXMLData(value)).Replace("\r\n", "&lt;br&gt;").Replace("\n", "&lt;br&gt;");
        }
    }
}
