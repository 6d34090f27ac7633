using System.Data;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A saved query of a project (a row of tblSystemCustomQueries in the definitions database): the
    /// records of the project that meet its condition, a WHERE condition on the project's main table
    /// ("" for all the records).
    /// </summary>
    public class VNQuery
    {
        public const string TBL_QUERIES = "tblSystemCustomQueries";

        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string Where { get; set; } = "";
    }

    /// <summary>
    /// The saved queries of a project.
    /// </summary>
    public class VNQueryCollection
    {
        private readonly VNProject _project;

        public VNQueryCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The project's query with that ID, null when it has none.
        /// </summary>
        public VNQuery Get(int queryID)
        {
            VNDataRow row = _project.Session.DataStore(VNDataStore.DataStoreType.cenDef).GetRow(
                "SELECT * FROM [" + VNQuery.TBL_QUERIES + "] WHERE [nID] = @p0 AND [nProjectID] = @p1", queryID, _project.ID);
            return row == null ? null : new VNQuery { ID = row.GetL("nID"), Name = row.Get("tName"), Where = row.Get("tWhere") };
        }

        public bool Exists(int queryID)
        {
            return Get(queryID) != null;
        }
    }
}
