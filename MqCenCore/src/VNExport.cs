using System;
using System.Data;
using System.Net;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// Exports the result of a query on a project's database.
    /// </summary>
    public class VNExport
    {
        public const string FORMAT_HTML_TABLE = "HTMLTable";

        private VNProject _project;

        public void Init(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The rows the SQL selects in the format (HTMLTable: an HTML table with a heading row of the
        /// columns), as UTF-8.
        /// </summary>
        public byte[] Export(string sql, string format)
        {
            if (format != FORMAT_HTML_TABLE)
            {
                throw new ArgumentException("VNExport has no format " + format + ".", nameof(format));
            }
            DataTable table = _project.ExecuteQuery(sql).Tables[0];
            StringBuilder html = new StringBuilder("<table><tr>");
            foreach (DataColumn column in table.Columns)
            {
                html.Append("<th>").Append(WebUtility.HtmlEncode(column.ColumnName)).Append("</th>");
            }
            html.Append("</tr>");
            foreach (DataRow row in table.Rows)
            {
                html.Append("<tr>");
                foreach (object value in row.ItemArray)
                {
                    html.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(value))).Append("</td>");
                }
                html.Append("</tr>");
            }
            return Encoding.UTF8.GetBytes(html.Append("</table>").ToString());
        }
    }
}
