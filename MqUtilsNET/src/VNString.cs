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
    }
}
