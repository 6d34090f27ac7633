using System.Linq;
using Newtonsoft.Json;

namespace MqUtilsNET
{
    public static class VNString
    {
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
        /// The object as JSON text.
        /// </summary>
        public static string JSON_Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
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
