/*
 * Wraps a DataRow with typed getters that fall back to a default instead of throwing when a column
 * is missing, plus row comparison, trimming and guarded setters. Each getter checks ColumnExists
 * first, then converts the cell with an MqCenUtils IfNull helper. The static overloads take any
 * DataRow, and the instance ones forward the wrapped DataRow. IsChangedInTable builds on the
 * string getter to compare this row with its match in another table.
 */
using System;
using System.Data;
using System.Linq;
using MqUtilsNET;

namespace CyneZo {
    public class VNDataRow {

        /// <summary>
        /// Public, and null after the parameterless constructor; the getters then return their
        /// defaults because ColumnExists reports false.
        /// </summary>
        public DataRow DataRow;
        public VNDataRow() {

        }
        public VNDataRow(DataRow row) {
            DataRow = row;
        }

        #region Static
        /// <summary>
        /// Any exception, such as from a null row or a row with no table, is caught and reported as
        /// false.
        /// </summary>
        public static bool ColumnExists(DataRow row, string columnName) {
            bool exists = false;
            try {
                DataColumnCollection columns = row.Table.Columns;
                if (columns.Contains(columnName)) {
                    exists = true;
                }
            } catch (Exception) {
                exists = false;
            }
            return exists;
        }
        public string Get(string columnName) {
            return Get(this.DataRow, columnName, out bool columnExists);
        }
        public string Get(string columnName, out bool columnExists) {
            columnExists = false;
            return Get(this.DataRow, columnName, out columnExists);
        }
        public static string Get(DataRow row, string columnName) {
            return Get(row, columnName, out bool columnExists);
        }
        /// <summary>
        /// Returns an empty string for a missing column, so columnExists is the only way to tell a
        /// missing column from an empty value.
        /// </summary>
        public static string Get(DataRow row, string columnName, out bool columnExists) {
            string val = "";
            columnExists = ColumnExists(row, columnName);
            if (columnExists) {
                val = MqCenUtils.IfNull(row[columnName]);
            }
            return val;
        }
        /// <summary>
        /// Returns the raw cell object, or null when the column is missing.
        /// </summary>
        public object GetO(string columnName) {
            object obj = null;
            if (ColumnExists(DataRow, columnName)) {
                obj = DataRow[columnName];
            }
            return obj;
        }

        public int GetL(string columnName) {
            return GetL(DataRow, columnName);
        }
        public static int GetL(DataRow row, string columnName) {
            int val = 0;
            if (ColumnExists(row, columnName)) {
                val = MqCenUtils.IfNullL(row[columnName]);
            }
            return val;
        }

        public DateTime GetD(string columnName) {
            return GetD(this.DataRow, columnName);
        }
        public static DateTime GetD(DataRow row, string columnName) {
            // Zero ticks, i.e. DateTime.MinValue, is returned when the column is missing.
            DateTime val = new DateTime(0);
            if (ColumnExists(row, columnName)) {
                val = MqCenUtils.IfNullDate(row[columnName]);
            }
            return val;
        }


        public bool GetB(string columnName) {
            return GetB(this.DataRow, columnName);
        }
        public static bool GetB(DataRow row, string columnName) {
            bool val = false;
            if (ColumnExists(row, columnName)) {
                val = MqCenUtils.IfNullBoolean(row[columnName]);
            }
            return val;
        }

        public decimal GetC(string columnName) {
            return GetC(this.DataRow, columnName);
        }
        public static decimal GetC(DataRow row, string columnName) {
            decimal val = 0;
            if (ColumnExists(row, columnName)) {
                val = MqCenUtils.IfNullCurrency(row[columnName]);
            }
            return val;
        }

        /// <summary>
        /// Two rows are compared, this row to find the corresponing row in the dataSearchIn, and then detect if there is a difference in column data. 
        /// </summary>
        /// <param name="dataSearchIn">table searched for the corresponding row</param>
        /// <param name="uniqueField">column that identifies the row</param>
        /// <param name="excludeColumns">columns skipped in the comparison</param>
        public ComparisonResults IsChangedInTable(DataTable dataSearchIn, string uniqueField, string[] excludeColumns) {
            // Stays NotFound if no row matches, or if an exception is thrown before a match is
            // found. An exception after the match returns the result reached so far.
            ComparisonResults results = ComparisonResults.NotFound;
            try {
                //Check if row exists, key
                string key = this.Get(uniqueField);
                // The key is this row's uniqueField value read as a string, so a missing column
                // gives an empty key. When several rows share the key, only the first match is
                // used.
                DataRow[] rows = dataSearchIn.Select(MqCenUtils.BracketString(uniqueField) + "=" + VNString.SurroundSingleQuote(key));
                if (rows != null && rows.Count() > 0) {
                    DataRow foundRow = rows[0];
                    // Only this row's table columns are walked, so columns that exist only in
                    // dataSearchIn are ignored. A column missing from the found row reads as an
                    // empty string there.
                    results = ComparisonResults.Same;

                    //Check if row is the same
                    foreach (DataColumn col in DataRow.Table.Columns) {
                        //exclude columns
                        bool doCompare = true;
                        if (excludeColumns != null) {
                            // Exclusion names are matched case-insensitively.
                            if (excludeColumns.Contains(col.ColumnName, StringComparer.CurrentCultureIgnoreCase)) {
                                doCompare = false;
                            }
                        }
                        if (doCompare) {
                            string currValue = this.Get(col.ColumnName);
                            string lastValue = Get(foundRow, col.ColumnName, out bool columnExists);
                            // Values compare as converted strings. For example, this row {ID "7",
                            // Name "A", Stamp "x"} against found row {ID "7", Name "B", Stamp "y"}
                            // with excludeColumns ["stamp"] returns Different at Name. The first
                            // difference ends the loop.
                            if (currValue != lastValue) {
                                //for debugging
                                MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Value of column [" + col.ColumnName + "] is [" + currValue + "] in row [" + uniqueField + "]=[" + key + "], which is different vs Last data: " + lastValue, MqEventLog.EventLogLevel.Debug);
                                results = ComparisonResults.Different;
                                break;
                            }
                        }
                    }
                } else {
                    MqEventLog.LogInformation("VNDataRow.IsChangedInTable, Row with [" + uniqueField + "]=[" + key + "] not found in Last data. ", MqEventLog.EventLogLevel.Debug);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return results;
        } 
        /// <summary>
        /// Only non-empty cells are rewritten, each with its trimmed string form. An exception,
        /// e.g. from assigning to a read-only column, is logged and ends the loop, leaving later
        /// columns as they were.
        /// </summary>
        public static void TrimAllValues(DataRow row) {
            try {
                if (row != null) {
                    foreach (DataColumn col in row.Table.Columns) {
                        if (!MqCenUtils.IsNullOrEmpty(row[col.ColumnName])) {
                            row[col] = Get(row, col.ColumnName, out bool exists).Trim();
                        }
                    }
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A missing column is ignored silently.
        /// </summary>
        public void Set(string columnName, string value) {
            if (ColumnExists(DataRow, columnName)) {
                DataRow[columnName] = value;
            }
        }
        public void Set(int columnIdx, string value) {
            // Writes only when the index is below the column count: with 3 columns, index 2 is
            // written and index 3 is ignored.
            if (DataRow.Table.Columns.Count >= columnIdx + 1) {
                DataRow[columnIdx] = value;
            }
        }
        #endregion

        #region "Extensions"
        /// <summary>
        /// Tries the name as given, then lower-case, then upper-case, and returns the first column
        /// found or null. Exceptions are logged and also yield null.
        /// </summary>
        public static DataColumn GetDataColumn(string columnName, DataColumnCollection columns) {
            DataColumn dataColumn = null;
            try {
                dataColumn = columns[columnName];
                if (dataColumn == null) {
                    dataColumn = columns[columnName.ToLower()];
                }
                if (dataColumn == null) {
                    dataColumn = columns[columnName.ToUpper()];
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return dataColumn;
        }


        #endregion
    }
}
