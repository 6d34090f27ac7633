using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    public static class MqHtmlUtils
    {
        /// <summary>
        /// Replaces each line break (CR LF, LF or CR) of the text by the replacement, such as "&lt;br/&gt;".
        /// </summary>
        public static string ConvertCarriageReturns(string text, string replacement)
        {
            return Regex.Replace(text ?? "", "\r\n|\n|\r", replacement ?? "");
        }
    }
}
