using MqUtilsNET;

namespace CyneZo
{
    public class VNSystemRelationshipObject
    {
        /// <summary>
        /// Whether the table has a row with field1 = value1 and field2 = value2.
        /// </summary>
        public static bool ExistsInDB(string table, string field1, int value1, string field2, string value2, VNDataStore ds)
        {
            string sql = "SELECT COUNT(*) FROM " + MqCenUtils.BracketString(table) + " WHERE " + MqCenUtils.BracketString(field1) + " = @p0 AND " +
                MqCenUtils.BracketString(field2) + " = @p1";
            return MqCenUtils.IfNullL(ds.ExecuteScalar(sql, value1, value2)) > 0;
        }
    }
}
