using System;
using System.Net;
using System.Text.RegularExpressions;
using MqCenX20;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Macros in the texts of actions: %Column% stands for the value of that column of the action's
    /// record (for example %Employee_ID%). A macro naming no column stays as it is.
    /// </summary>
    public class MqMacroHelper
    {
        private static readonly Regex Macro = new Regex(@"%([A-Za-z_][A-Za-z0-9_]*)%");

        /// <summary>
        /// The text with the macros replaced by the values of the record of the project; htmlEncode
        /// encodes the values for an HTML text.
        /// </summary>
        public string ResolveMacros(string text, bool htmlEncode, int recordID, CMqProject project, IMqCenApp app)
        {
            IMqERecordsMgr records = project.Record;
            return Resolve(text, column => records.GetValueOfField(recordID, column), htmlEncode);
        }

        /// <summary>
        /// The text with the macros replaced by the values that valueOf gives for their columns (null:
        /// no such column).
        /// </summary>
        public static string Resolve(string text, Func<string, object> valueOf, bool htmlEncode)
        {
            return Macro.Replace(text ?? "", m =>
            {
                object value = valueOf(m.Groups[1].Value);
                if (value == null)
                {
                    return m.Value;
                }
                string s = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : MqCenUtils.IfNull(value);
                return htmlEncode ? WebUtility.HtmlEncode(s) : s;
            });
        }
    }
}
