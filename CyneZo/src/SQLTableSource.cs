/*
 * Pairs a table name with an alias; SQLClause renders them as, for example, tblOrders AS o.
 */
namespace CyneZo
{
    public class SQLTableSource
    {
        public SQLTableSource()
        {

        }

        public string DerivedTableName { get; set; }

        public string TableAlias { get; set; }

        public string SQLClause => DerivedTableName + " AS " + TableAlias;
    }
}
