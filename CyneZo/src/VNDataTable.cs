using System.Data;

namespace CyneZo
{
    /// <summary>
    /// A table of data read from a file or a query.
    /// </summary>
    public class VNDataTable
    {
        public VNDataTable(DataTable table)
        {
            DataTable = table;
        }

        public DataTable DataTable { get; }

        /// <summary>
        /// Trims the text of every value of every row (see VNDataRow.TrimAllValues).
        /// </summary>
        public static void TrimAllValues(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                VNDataRow.TrimAllValues(row);
            }
        }
    }

    public static class VNDataRowExtensions
    {
        /// <summary>
        /// The value of the column as text, "" when the row has no such column.
        /// </summary>
        public static string Get(this DataRow row, string columnName)
        {
            return VNDataRow.Get(row, columnName);
        }

        public static int GetL(this DataRow row, string columnName)
        {
            return VNDataRow.GetL(row, columnName);
        }
    }
}
