using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The sub-records of a record in the table of a field (rows whose nParentID is the record).
    /// </summary>
    public class SubRecordCollection
    {
        public const string FLD_PARENT_ID = "nParentID";

        private readonly DtsRecord _record;
        private readonly DeclaredDtsField _field;

        public SubRecordCollection(DtsRecord record, DeclaredDtsField field)
        {
            _record = record;
            _field = field;
        }
    }

    /// <summary>
    /// The tasks of a record: its sub-records in tblDtsTasks, whose values are those of the project's
    /// fields in that table.
    /// </summary>
    public class SubRecordTaskCollection
    {
        public const string TBL_TASKS = "tblDtsTasks";

        private readonly DtsRecord _record;

        public SubRecordTaskCollection(DtsRecord record)
        {
            _record = record;
        }

        /// <summary>
        /// The values for the task table's columns; values of other fields are left out.
        /// </summary>
        internal static List<KeyValuePair<string, object>> Columns(DtsRecord record, FieldValueCollection values)
        {
            return values.List.Select(v => new { Field = record.Project.Fields.GetField(v.ID), v.Value })
                .Where(v => v.Field != null && string.Equals(v.Field.Table, TBL_TASKS, StringComparison.OrdinalIgnoreCase))
                .Select(v => new KeyValuePair<string, object>(v.Field.Name, v.Value)).ToList();
        }

        /// <summary>
        /// Adds a task with the values; results tells what went wrong, "" when nothing did.
        /// </summary>
        public int Add(FieldValueCollection values, ref UpdatableDtsRecord.UpdateResults results)
        {
            results = results ?? new UpdatableDtsRecord.UpdateResults();
            try
            {
                VNDataStore ds = _record.Project.DataStore(VNDataStore.DataStoreType.Records);
                int id = MqCenUtils.IfNullL(ds.ExecuteScalar("SELECT MAX([nID]) FROM [" + TBL_TASKS + "]")) + 1;
                List<KeyValuePair<string, object>> columns = Columns(_record, values);
                columns.Insert(0, new KeyValuePair<string, object>(SubRecordCollection.FLD_PARENT_ID, _record.ID));
                columns.Insert(0, new KeyValuePair<string, object>("nID", id));
                ds.ExecuteNonQuery("INSERT INTO [" + TBL_TASKS + "] (" + string.Join(", ", columns.Select(c => MqCenUtils.BracketString(c.Key))) + ") VALUES (" +
                    string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", -1, columns.Select(c => c.Value).ToArray());
                return id;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                results.Message = ex.Message;
                return 0;
            }
        }
    }

    /// <summary>
    /// One task of a record.
    /// </summary>
    public class SubRecordTask
    {
        private readonly int _id;
        private readonly DtsRecord _record;

        public SubRecordTask(int id, DtsRecord record)
        {
            _id = id;
            _record = record;
        }

        /// <summary>
        /// Writes the values to the task; results tells what went wrong, "" when nothing did.
        /// </summary>
        public bool Update(FieldValueCollection values, ref UpdatableDtsRecord.UpdateResults results)
        {
            results = results ?? new UpdatableDtsRecord.UpdateResults();
            List<KeyValuePair<string, object>> columns = SubRecordTaskCollection.Columns(_record, values);
            if (columns.Count == 0)
            {
                return true;
            }
            try
            {
                int updated = _record.Project.DataStore(VNDataStore.DataStoreType.Records).ExecuteNonQuery("UPDATE [" + SubRecordTaskCollection.TBL_TASKS + "] SET " +
                    string.Join(", ", columns.Select((c, i) => MqCenUtils.BracketString(c.Key) + " = @p" + i)) + " WHERE [nID] = @p" + columns.Count + " AND [" +
                    SubRecordCollection.FLD_PARENT_ID + "] = @p" + (columns.Count + 1), -1, columns.Select(c => c.Value).Concat(new object[] { _id, _record.ID }).ToArray());
                if (updated == 0)
                {
                    results.Message = "Record " + _record.ID + " has no task " + _id + ".";
                }
                return updated > 0;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                results.Message = ex.Message;
                return false;
            }
        }
    }
}
