/*
 * Finds columns whose collation differs from their database's default and brings them back in
 * line. GetFieldsWithoutDefaultCollation queries the SQL Server catalog views for those columns.
 * GenerateScripts looks up the indexes on them and writes a drop script and a create script to the
 * Support folder under the tools folder. UpdateColumns alters each column to the default
 * collation. SQL Server will not change the collation of a column that an index or key depends on,
 * so the drop script has to run before UpdateColumns and the create script after it.
 * GenerateScripts must run first, since once the columns are altered the query finds nothing.
 */
using MqDBTools404;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// One mismatched column as read from the catalog. FieldDataType holds the full type with its
    /// length, such as nvarchar(50) or varchar(MAX), ready for ALTER COLUMN.
    /// </summary>
    internal class SQLCollationFieldInfo
    {
        internal string TableName { get; set; }
        internal string FieldName { get; set; }
        internal string FieldDataType { get; set; }
        internal bool FieldIsNullable { get; set; }
    }

    public class SQLCollation
    {
        /// <summary>
        /// Builds both scripts in memory, wrapping each database's statements in START and END
        /// marker comments and adding a USE line only when that database has statements. The files
        /// are written once at the end, so an exception anywhere before then leaves both files
        /// unwritten and is only logged.
        /// </summary>
        public static void GenerateScripts(List<VNDataStore> dbs)
        {
            try
            {
                string sql;
                string strDropScripts = "";
                string strCreateScripts = "";
                foreach (VNDataStore db in dbs)
                {
                    strDropScripts += "-- " + db.DatabaseName + " START --\n";
                    strCreateScripts += "-- " + db.DatabaseName + " START --\n";
                    // The lists are per database and checked with Exists before each Add, so an
                    // index returned more than once gives one DROP and one CREATE in that
                    // database's section.
                    List<string> lstDropScripts = new List<string>();
                    List<string> lstCreateScripts = new List<string>();
                    foreach (string table in db.DataTables())
                    {
                        List<SQLCollationFieldInfo> lstFields = GetFieldsWithoutDefaultCollation(db, table);
                        // Tables with no mismatched columns are skipped without querying their
                        // indexes.
                        if (lstFields.Count > 0)
                        {
                            List<FieldIndexInfo> indexes = GetTableIndexes(db, table, lstFields);
                            foreach (FieldIndexInfo index in indexes)
                            {
                                // Indexes with null Columns produce no statement in either script.
                                if (index.Columns != null)
                                {
                                    // Example: columns Code and Name give Code,Name, so the
                                    // primary key branch emits PRIMARY KEY (Code,Name). Each
                                    // branch adds one DROP to the drop list and the matching
                                    // CREATE to the create list.
                                    string strColumns = string.Join(",", index.Columns);
                                    if (index.IsPrimary)
                                    {
                                        // Each statement ends in GO, so tools such as sqlcmd or
                                        // SSMS run it as its own batch.
                                        sql = "ALTER TABLE [" + table + "] DROP CONSTRAINT [" + index.Name + "]\nGO\n";
                                        if (!lstDropScripts.Exists(x => x == sql))
                                        {
                                            lstDropScripts.Add(sql);
                                        }

                                        sql = "ALTER TABLE [" + table + "] ADD CONSTRAINT [" + index.Name + "] PRIMARY KEY (" + strColumns + ")\nGO\n";
                                        if (!lstCreateScripts.Exists(x => x == sql))
                                        {
                                            lstCreateScripts.Add(sql);
                                        }
                                    }
                                    else if (index.IsUnique)
                                    {
                                        sql = "ALTER TABLE [" + table + "] DROP CONSTRAINT [" + index.Name + "]\nGO\n";
                                        if (!lstDropScripts.Exists(x => x == sql))
                                        {
                                            lstDropScripts.Add(sql);
                                        }
                                        sql = "CREATE UNIQUE INDEX " + index.Name + " ON [" + table + "](" + strColumns + ")\nGO\n";
                                        if (!lstCreateScripts.Exists(x => x == sql))
                                        {
                                            lstCreateScripts.Add(sql);
                                        }
                                    }
                                    else
                                    {
                                        sql = "DROP INDEX [" + table + "].[" + index.Name + "]\nGO\n";
                                        if (!lstDropScripts.Exists(x => x == sql))
                                        {
                                            lstDropScripts.Add(sql);
                                        }
                                        sql = "CREATE INDEX " + index.Name + " ON [" + table + "](" + strColumns + ")\nGO\n";
                                        if (!lstCreateScripts.Exists(x => x == sql))
                                        {
                                            lstCreateScripts.Add(sql);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (lstDropScripts.Count > 0)
                    {
                        strDropScripts += "USE [" + db.DatabaseName + "]\nGO\n\n" + string.Join("\n", lstDropScripts);
                    }
                    if (lstCreateScripts.Count > 0)
                    {
                        strCreateScripts += "USE [" + db.DatabaseName + "]\nGO\n\n" + string.Join("\n", lstCreateScripts);
                    }
                    strDropScripts += "-- " + db.DatabaseName + " END --\n\n";
                    strCreateScripts += "-- " + db.DatabaseName + " END --\n\n";
                }
                // CreateDirectory returns the folder when it already exists, and WriteAllText
                // replaces any earlier scripts of the same name.
                string supportFolder = Directory.CreateDirectory(Path.Combine(BRAVOVIOInstallationPaths.ToolsFolder(), "Support")).FullName;
                File.WriteAllText(Path.Combine(supportFolder, "CollationDropIndexes.sql"), strDropScripts);
                File.WriteAllText(Path.Combine(supportFolder, "CollationCreateIndexes.sql"), strCreateScripts);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Alters each mismatched column to its database's default collation, one ALTER TABLE per
        /// column. Databases whose Collation() is null or empty are skipped. A single try covers
        /// all databases, so the first failing statement stops every remaining column and database
        /// and is only logged.
        /// </summary>
        public static void UpdateColumns(List<VNDataStore> dbs)
        {
            try
            {
                foreach (VNDataStore db in dbs)
                {
                    string strDefCollation = db.Collation();
                    if (!string.IsNullOrEmpty(strDefCollation))
                    {
                        List<SQLCollationFieldInfo> lstFields = GetFieldsWithoutDefaultCollation(db);
                        foreach (SQLCollationFieldInfo tableField in lstFields)
                        {
                            // Example: a nullable nvarchar(50) column C in table T under default
                            // collation X gives ALTER TABLE [T] ALTER COLUMN [C] nvarchar(50)
                            // COLLATE X NULL.
                            string strSQL = "ALTER TABLE [" + tableField.TableName + "] ALTER COLUMN [" + tableField.FieldName + "] " + tableField.FieldDataType + " COLLATE " + strDefCollation;
                            // Nullability is restated because ALTER COLUMN without NULL or NOT
                            // NULL can change it; this keeps the column as it was.
                            if (tableField.FieldIsNullable)
                            {
                                strSQL += " NULL";
                            }
                            else
                            {
                                strSQL += " NOT NULL";
                            }
                            db.ExecuteQuery(strSQL);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns the user-table columns that have a collation not like the database default. It
        /// covers one table when tableName is given, or the whole database otherwise. A null or
        /// empty default collation gives an empty list, and after a logged error the columns
        /// collected so far are returned.
        /// </summary>
        private static List<SQLCollationFieldInfo> GetFieldsWithoutDefaultCollation(VNDataStore ds, string tableName = "")
        {
            List<SQLCollationFieldInfo> lstFields = new List<SQLCollationFieldInfo>();
            try
            {
                string dsDefCollation = ds.Collation();
                if (!string.IsNullOrEmpty(dsDefCollation))
                {
                    // collation_name IS NOT NULL keeps only columns that carry a collation. Table
                    // names and type names that start with sys are excluded. Single quotes in the
                    // collation and in the table name are doubled so they stay inside the string
                    // literals.
                    string strSQL = "SELECT sys.objects.name AS 'TableName', sys.columns.name AS 'FieldName', sys.types.name AS 'FieldType', sys.columns.max_length AS 'FieldSize', sys.columns.is_nullable AS 'IsNullable' FROM sys.columns, sys.objects, sys.types WHERE sys.columns.object_id = sys.objects.object_id " +
                        " AND sys.objects.TYPE = 'U' AND sys.types.system_type_id = sys.columns.system_type_id AND sys.columns.collation_name IS NOT NULL AND not sys.columns.collation_name like '" + dsDefCollation.Replace("'", "''") + "' AND NOT(sys.objects.NAME LIKE 'sys%') AND NOT(sys.types.name LIKE 'sys%' )";

                    if (!string.IsNullOrEmpty(tableName))
                    {
                        strSQL = strSQL + " AND sys.objects.name='" + tableName.Replace("'", "''") + "'";
                    }
                    DataSet dsResult = ds.ExecuteQuery(strSQL);
                    if (dsResult != null)
                    {
                        foreach (DataRow dr in dsResult.Tables[0].Rows)
                        {
                            SQLCollationFieldInfo tableField = new SQLCollationFieldInfo();
                            tableField.TableName = VNDataRow.Get(dr, "TableName");
                            tableField.FieldName = VNDataRow.Get(dr, "FieldName");
                            tableField.FieldIsNullable = VNDataRow.GetB(dr, "IsNullable");
                            string strFieldDataType = VNDataRow.Get(dr, "FieldType");
                            int fieldSize = VNDataRow.GetL(dr, "FieldSize");
                            // A max_length of -1 marks a MAX type, so nvarchar becomes
                            // nvarchar(MAX).
                            if (fieldSize == -1)
                            {
                                strFieldDataType += "(MAX)";
                            }
                            else
                            {
                                // max_length is in bytes: nchar and nvarchar hold two a character.
                                bool twoBytes = strFieldDataType.Equals("nchar", StringComparison.OrdinalIgnoreCase) || strFieldDataType.Equals("nvarchar", StringComparison.OrdinalIgnoreCase);
                                // Example: nvarchar with max_length 100 gives nvarchar(50), while
                                // varchar with 100 stays varchar(100).
                                strFieldDataType = strFieldDataType + "(" + (twoBytes ? fieldSize / 2 : fieldSize) + ")";
                            }
                            tableField.FieldDataType = strFieldDataType;
                            MqEventLog.LogInformation("Adding " + tableField.TableName + "." + tableField.FieldName + " to the fields without default collation", MqEventLog.EventLogLevel.Trace);
                            lstFields.Add(tableField);

                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return lstFields;
        }

        /// <summary>
        /// Passes only the mismatched column names to DBTable.GetTableIndexes, so the result is
        /// whatever indexes it reports for those columns.
        /// </summary>
        private static List<FieldIndexInfo> GetTableIndexes(VNDataStore ds, string tableName, List<SQLCollationFieldInfo> fields)
        {
            List<string> lstFields = new List<string>();
            foreach (SQLCollationFieldInfo field in fields)
            {
                lstFields.Add(field.FieldName);
            }
            DBTable tblObject = new DBTable(ds, tableName);
            return tblObject.GetTableIndexes(lstFields);
        }
    }
}
