/*
 * Serializes a DataTable to delimited text: an optional header of column names, then one line per
 * row.
 */
using System.Data;
using MqUtilsNET;
using System.Linq;

namespace CyneZo {
    public class VNDataSet {
        public static string ToCSV(DataTable sourceTable, bool includeHeaders, string sRowDelim, string sColDelim, string sValWrapChar) {
            string csvStr = "";
            if (includeHeaders) {
                var headerLine = string.Join(sColDelim,
                                             sourceTable.Columns.OfType<DataColumn>().Select(column => VNString.QuoteValue(column.ColumnName, sValWrapChar))
                                             );
                csvStr = headerLine + sRowDelim;
            }

            foreach (DataRow row in sourceTable.Rows) {
                // Every value goes through VNString.QuoteValue with sValWrapChar, and DBNull
                // becomes an empty string via ToString. Each line, including the last, ends with
                // sRowDelim.
                var line = string.Join(sColDelim, row.ItemArray.Select(field => VNString.QuoteValue(field.ToString(), sValWrapChar)).ToArray());
                csvStr += line + sRowDelim;
            }

            return csvStr;
        }
    }
}
