using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The records of a project: rows of its main table, one column for each field, keyed by nID. New
    /// records take their IDs from the table's pool in tblNextID of the project's database (see
    /// IDGenerator).
    /// </summary>
    public partial class DtsRecordCollection
    {
        public const string FLD_ID = "nID";
        public const string TBL_HISTORY = "tblDtsHistory";

        private readonly VNProject _project;

        public DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        private VNDataStore DataStore => _project.DataStore(VNDataStore.DataStoreType.Records);

        private string Table => MqCenUtils.BracketString(_project.MainDataTable);

        /// <summary>
        /// The columns and values to write; values of fields the project doesn't have are left out.
        /// </summary>
        private List<KeyValuePair<string, object>> Columns(FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
            foreach (FieldValue value in values.List)
            {
                Field field = _project.Fields.GetField(value.ID);
                if (field == null)
                {
                    MqEventLog.LogWarning("Project " + _project.Name + " has no field " + value.ID + "; its value is not saved.");
                }
                else
                {
                    columns.Add(new KeyValuePair<string, object>(field.Name, value.Value));
                }
            }
            return columns;
        }

        /// <summary>
        /// "[nID] IN (@pN, ...)" for the IDs, their parameters numbered from firstParameter.
        /// </summary>
        private static string InIDs(int[] recordIDs, int firstParameter)
        {
            return InParameters("[" + FLD_ID + "]", recordIDs.Length, firstParameter);
        }

        /// <summary>
        /// "column IN (@pN, ...)" for count values, their parameters numbered from firstParameter.
        /// </summary>
        internal static string InParameters(string column, int count, int firstParameter)
        {
            return column + " IN (" + string.Join(", ", Enumerable.Range(firstParameter, count).Select(i => "@p" + i)) + ")";
        }

        /// <summary>
        /// Adds a record with the values; its new ID, or 0 when none could be had or the insert failed.
        /// </summary>
        public int Create(FieldValueCollection values)
        {
            try
            {
                int id = IDGenerator.GetNextID(_project.MainDataTable, DataStore);
                if (id > 0)
                {
                    values = values.Clone();
                    _project.DefaultValuesGenerator.AddDefaultValues(values);
                    List<KeyValuePair<string, object>> columns = Columns(values);
                    columns.Insert(0, new KeyValuePair<string, object>(FLD_ID, id));
                    string sql = "INSERT INTO " + Table + " (" + string.Join(", ", columns.Select(c => MqCenUtils.BracketString(c.Key))) + ") VALUES (" +
                        string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                    DataStore.ExecuteNonQuery(sql, -1, columns.Select(c => c.Value).ToArray());
                    WriteHistory(new[] { id }, values);
                }
                return id;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Writes the values into each of the records; false when that failed.
        /// </summary>
        public bool Update(int[] recordIDs, FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = Columns(values);
            if (columns.Count == 0 || recordIDs.Length == 0)
            {
                return true;
            }
            try
            {
                string sql = "UPDATE " + Table + " SET " + string.Join(", ", columns.Select((c, i) => MqCenUtils.BracketString(c.Key) + " = @p" + i)) +
                    " WHERE " + InIDs(recordIDs, columns.Count);
                DataStore.ExecuteNonQuery(sql, -1, columns.Select(c => c.Value).Concat(recordIDs.Cast<object>()).ToArray());
                WriteHistory(recordIDs, values);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Keeps each value written, with its time and notes, in the project's history (tblDtsHistory).
        /// A history that can't be written is logged and doesn't stop the save.
        /// </summary>
        private void WriteHistory(int[] recordIDs, FieldValueCollection values)
        {
            try
            {
                DateTime now = DateTime.Now;
                foreach (int recordID in recordIDs)
                {
                    foreach (FieldValue value in values.List.Where(v => _project.Fields.Exists(v.ID)))
                    {
                        DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_HISTORY + "] ([nRecordID], [nFieldID], [dTimestamp], [tValue], [tNotes]) VALUES (@p0, @p1, @p2, @p3, @p4)", -1,
                            recordID, value.ID, now, value.ValueS, value.Notes ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The latest change of the field of the record in the history, null when it was never written.
        /// </summary>
        public DtsRecHistoryChange GetMostRecentChange(int recordID, int fieldID)
        {
            VNDataRow row = DataStore.GetRow("SELECT TOP 1 [dTimestamp], [tValue], [tNotes] FROM [" + TBL_HISTORY + "] WHERE [nRecordID] = @p0 AND [nFieldID] = @p1 ORDER BY [dTimestamp] DESC", recordID, fieldID);
            return row == null ? null : new DtsRecHistoryChange { TimeStamp = row.GetD("dTimestamp"), Value = row.Get("tValue"), Notes = row.Get("tNotes") };
        }

        /// <summary>
        /// The IDs of the records with a change in the history at or after the time.
        /// </summary>
        public int[] GetIDsChangedSince(DateTime since)
        {
            return DataStore.Execute_GetIDs("SELECT DISTINCT [nRecordID] FROM [" + TBL_HISTORY + "] WHERE [dTimestamp] >= @p0", since);
        }

        /// <summary>
        /// Deletes the records; false, with the reason added to errors, when that failed.
        /// </summary>
        public bool Delete(IEnumerable<int> recordIDs, ref List<string> errors)
        {
            try
            {
                int[] ids = recordIDs.ToArray();
                DataStore.ExecuteNonQuery("DELETE FROM " + Table + " WHERE " + InIDs(ids, 0), -1, ids.Cast<object>().ToArray());
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                errors?.Add(ex.Message);
                return false;
            }
        }

        public bool Exists(int recordID)
        {
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM " + Table + " WHERE [" + FLD_ID + "] = @p0", recordID)) > 0;
        }

        /// <summary>
        /// The record, null when the project has no record with that ID.
        /// </summary>
        public DtsRecord GetRecord(int recordID)
        {
            return GetRecord(recordID, true);
        }

        /// <summary>
        /// The record; without checkExists it is given without asking whether the project has it.
        /// </summary>
        public DtsRecord GetRecord(int recordID, bool checkExists)
        {
            return !checkExists || Exists(recordID) ? new DtsRecord(_project.Session, _project, recordID) : null;
        }

        /// <summary>
        /// The record with that ID, null when there is none.
        /// </summary>
        public DtsRecord GetRecordByRecordID(int recordID)
        {
            return GetRecord(recordID, true);
        }

        /// <summary>
        /// The IDs of the records meeting the builder's conditions, at most top of them when top is above 0.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder where, int top = 0)
        {
            SQLStatementBuilder select = new SQLStatementBuilder();
            select.Select(FLD_ID, _project.MainDataTable, top);
            select.AndToWhere_Simple(where.WhereCondition);
            select.Sort(FLD_ID);
            return DataStore.Execute_GetIDs(select.ToString());
        }

        /// <summary>
        /// The first ID of the records meeting the builder's conditions, ChoiceTable.ID_NotFound when none.
        /// </summary>
        public int GetID(SQLStatementBuilder where)
        {
            int[] ids = GetIDs(where, 1);
            return ids.Length > 0 ? ids[0] : ChoiceTable.ID_NotFound;
        }

        public DataTable Get(SQLStatement sql)
        {
            return DataStore.ExecuteQuery(sql.GetSQL()).Tables[0];
        }
    }
}
