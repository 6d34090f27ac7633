// Replacement for the ExcelDataReader.DataSet package (not served): the members the program calls,
// reading the workbook through the served ExcelDataReader.
using System;
using System.Data;

namespace ExcelDataReader
{
    /// <summary>
    /// How AsDataSet makes the tables of a workbook.
    /// </summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>
        /// The configuration of each sheet's table, asked with the reader on that sheet.
        /// </summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>
    /// How AsDataSet makes the table of one sheet.
    /// </summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// The sheet's first row names the columns instead of being data.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// The workbook from its start, a table for each sheet (named as the sheet) with a row for
        /// each of the sheet's rows. Columns are named by the header row when the configuration uses
        /// one (a blank or repeated name gets Column&lt;n&gt;), else Column1, Column2, ... Cells keep
        /// the reader's values (text, numbers, dates), empty cells are DBNull.
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            reader.Reset();
            DataSet dataSet = new DataSet();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                DataTable table = new DataTable(reader.Name);
                bool headerRow = tableConfiguration.UseHeaderRow;
                while (reader.Read())
                {
                    if (headerRow)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = Convert.ToString(reader.GetValue(i))?.Trim() ?? "";
                            AddColumn(table, name == "" || table.Columns.Contains(name) ? "Column" + (i + 1) : name);
                        }
                        headerRow = false;
                        continue;
                    }
                    while (table.Columns.Count < reader.FieldCount)
                    {
                        AddColumn(table, "Column" + (table.Columns.Count + 1));
                    }
                    DataRow row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
                dataSet.Tables.Add(table);
            }
            while (reader.NextResult());
            return dataSet;
        }

        private static void AddColumn(DataTable table, string name)
        {
            table.Columns.Add(table.Columns.Contains(name) ? name + "_" + table.Columns.Count : name, typeof(object));
        }
    }
}
