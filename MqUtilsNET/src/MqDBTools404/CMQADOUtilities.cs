using ADODB;
using MqUtilsNET;

namespace MqDBTools404
{
    public class CMQADOUtilities
    {
        /// <summary>
        /// The highest value of the field in the table among the rows meeting the condition (with or
        /// without its WHERE keyword); 0 when there is none.
        /// </summary>
        public int GetMaxID(ref Connection connection, ref string tableName, ref string fieldName, ref string whereCondition)
        {
            string sql = "SELECT MAX(" + MqCenUtils.BracketString(fieldName) + ") FROM " + MqCenUtils.BracketString(tableName);
            string condition = (whereCondition ?? "").Trim();
            if (condition.StartsWith("WHERE ", System.StringComparison.OrdinalIgnoreCase))
            {
                condition = condition.Substring(6);
            }
            if (condition.Length > 0)
            {
                sql += " WHERE " + condition;
            }
            Recordset rs = connection.Execute(sql, out object recordsAffected, 0);
            return rs.EOF ? 0 : MqCenUtils.IfNullL(rs.Fields[0].Value);
        }
    }
}
