using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The history of a project's records (tblDtsHistory: each value written, with its time).
    /// </summary>
    public class DtsHistoryManager
    {
        public DtsHistoryManager(VNProject project)
        {
            Query = new DtsHistoryQuery(project);
        }

        public DtsHistoryQuery Query { get; }
    }

    /// <summary>
    /// The records whose fields were written since a time.
    /// </summary>
    public class DtsHistoryQuery
    {
        private readonly VNProject _project;

        public DtsHistoryQuery(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The IDs that LoadRecIDs found.
        /// </summary>
        public List<int> IDs { get; private set; } = new List<int>();

        /// <summary>
        /// A subquery of the IDs of the records with one of the fields written at or after the time
        /// (any field when none is given), for an IN condition.
        /// </summary>
        public string GetSubQuery_FieldsChanged(DateTime since, params DeclaredDtsField[] fields)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(DtsRecordCollection.TBL_HISTORY, 0, true, "nRecordID");
            sql.AddGTECondition("dTimestamp", since);
            sql.AddINCondition("nFieldID", fields.Select(f => f.ID));
            return sql.ToString();
        }

        /// <summary>
        /// Finds the records with one of the fields (any when none is given) written at or after the
        /// time, at most top of them when top is above 0, into IDs.
        /// </summary>
        public void LoadRecIDs(DateTime since, int top, int[] fieldIDs)
        {
            string fields = fieldIDs == null || fieldIDs.Length == 0 ? "" : " AND " + DtsRecordCollection.InParameters("[nFieldID]", fieldIDs.Length, 1);
            IDs = _project.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT DISTINCT " + (top > 0 ? "TOP " + top + " " : "") + "[nRecordID] FROM [" +
                DtsRecordCollection.TBL_HISTORY + "] WHERE [dTimestamp] >= @p0" + fields + " ORDER BY [nRecordID]",
                new object[] { since }.Concat((fieldIDs ?? new int[0]).Cast<object>()).ToArray()).ToList();
        }
    }
}
