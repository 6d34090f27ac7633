/*
 * Holds a DataTable with ten fixed logon activity columns, from Date to Assign Type, and lets
 * callers append rows to it.
 */
using System;
using System.Data;

namespace RecordImporter
{
    public class VZLogonsActivityDataTableProcessor
    {
        public DataTable dataTable { get; }
        public VZLogonsActivityDataTableProcessor()
        {
            this.dataTable = InitializeDataTable();
        }

        public static DataTable InitializeDataTable()
        {
            var dataTable = new DataTable
            {
                Columns =
                {
                    { "Date", typeof(DateTime) },
                    { "Action", typeof(string) },
                    { "Action ID", typeof(int) },
                    { "User", typeof(string) },
                    { "Computer", typeof(string) },
                    { "Session", typeof(int) },
                    { "Project", typeof(string) },
                    { "View ID", typeof(string) },
                    { "License Type", typeof(string) },
                    { "Assign Type", typeof(string) }
                }
            };
            return dataTable;
        }

        /// <summary>
        /// The row must come from this table, e.g. via dataTable.NewRow(); DataTable throws for a
        /// row that belongs to another table.
        /// </summary>
        public void AddRow(DataRow row)
        {
            this.dataTable.Rows.Add(row);
        }
    }
}
