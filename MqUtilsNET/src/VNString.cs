using System.Linq;
using System.Data;
using Newtonsoft.Json;

namespace MqUtilsNET
{
    public static class VNString
    {
        /// <summary>
        /// The number with zeros before it up to the length: 7 gives 07, 12 with length 3 gives 012.
        /// </summary>
        public static string AddLeadingZeros(int value, int length = 2)
        {
            return value.ToString().PadLeft(length, '0');
        }

        /// <summary>
        /// The value as JSON, for logs and files; a value that can't be written gives its type's name.
        /// </summary>
        public static string JSON_Serialize(this object value)
        {
            try
            {
                return JsonConvert.SerializeObject(value, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
                return value?.GetType().FullName ?? "";
            }
        }

        /// <summary>
        /// The value as indented JSON, for a reader.
        /// </summary>
        public static string JSON_Serialize_ForDisplay(this object value)
        {
            try
            {
                return JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
                return value?.GetType().FullName ?? "";
            }
        }

        /// <summary>
        /// The object that the JSON text describes; a DataTable is read from an array of objects,
        /// one row for each, a column for each name.
        /// </summary>
        public static T JSON_Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        /// <summary>
        /// Makes a T-SQL string literal: O'Brien gives 'O''Brien'. Null stays null, so callers can
        /// leave the value out.
        /// </summary>
        public static string SurroundSingleQuote(this string value)
        {
            if (value == null)
            {
                return null;
            }
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Surrounds the text with single quotes; with escapeQuotes the quotes inside it are doubled
        /// as T-SQL needs, without they stay (as other query languages, Google's, want them).
        /// </summary>
        public static string SurroundSingleQuote(this string value, bool escapeQuotes)
        {
            return escapeQuotes ? SurroundSingleQuote(value) : value == null ? null : "'" + value + "'";
        }

        /// <summary>
        /// The first length characters of the text (all of a shorter one); null gives "".
        /// </summary>
        public static string Left(string value, int length)
        {
            value = value ?? "";
            return value.Length <= length ? value : value.Substring(0, length);
        }

        public static string AddParentheses(string value)
        {
            return "(" + value + ")";
        }

        /// <summary>
        /// Wraps a value in wrapChar for a CSV file, doubling any wrapChar inside it: a"b with " gives "a""b".
        /// An empty wrapChar leaves the value as it is.
        /// </summary>
        public static string QuoteValue(string value, string wrapChar)
        {
            value = value ?? "";
            if (string.IsNullOrEmpty(wrapChar))
            {
                return value;
            }
            return wrapChar + value.Replace(wrapChar, wrapChar + wrapChar) + wrapChar;
        }

        /// <summary>
        /// The text without the characters that XML 1.0 can't hold (control characters other than tab,
        /// line feed and carriage return); escaping the markup characters is left to the caller.
        /// </summary>
        public static string EncodeXMLData(string value)
        {
            return new string((value ?? "").Where(c => c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c != 0xFFFE && c != 0xFFFF)).ToArray());
        }
    }
}
