/*
 * Holds SQL keywords, operators and fragments as string constants that other code concatenates
 * into statement text. Most carry leading and/or trailing spaces so pieces can be joined directly.
 * For example, Select + "*" + From + "T" gives "SELECT * FROM T". Entries without padding, such as
 * Having, SET, Transaction and Commit, rely on the caller to add spacing. Nested types group
 * aggregate names and function openers.
 */
namespace CyneZo {
    public static class SQLClause {
        //General
        public const string Select = "SELECT ";
        public const string Update = "UPDATE ";
        public const string Delete = "DELETE ";
        public const string Insert = "INSERT ";
        public const string From = " FROM ";
        public const string Where = " WHERE ";
        public const string OrderBy = " ORDER BY ";
        public const string GroupBy = " GROUP BY ";
        public const string Union = " UNION ";
        public const string Top = " TOP ";
        public const string All = " ALL ";
        //Operators
        public const string And = " AND ";
        public const string Or = " OR ";
        //Aggregators
        public const string Having = "HAVING ";
        /// <summary>
        /// Unlike the surrounding constants, Sum is a static field holding an AggregateFunctions
        /// instance, so callers read its Name ("SUM") rather than a plain string.
        /// </summary>
        public static AggregateFunctions Sum = new AggregateFunctions("SUM");
        public const string CountColumn = "COUNT(*) ";
        //DML
        public const string Into = " INTO ";
        public const string IsNotNull = " IS NOT NULL ";
        //Transaction Control Language
        public const string Transaction = "TRANSACTION";
        public const string Commit = "COMMIT";
        //SELECT functions
        public const string Distinct = "DISTINCT ";
        //SELECT Modifiers
        public const string Ascending = " ASC ";
        public const string Descending = " DESC ";
        //Other
        public const string ColDelim = ",";

        public const string AS = " AS ";
        public const string SET = "SET";
        //table joins
        public const string INNER_JOIN = " INNER JOIN ";
        public const string LEFT_JOIN = " LEFT JOIN";
        public const string ON = " ON ";

        public const string BEGIN = "BEGIN ";
        public const string END = "END ";

        /// <summary>
        /// Wraps only the function name; the parentheses and arguments are added by the caller.
        /// </summary>
        public class AggregateFunctions {
            public string Name {
                get; set;
            }
            public AggregateFunctions(string name) {
                Name = name;
            }
        }
        /// <summary>
        /// Each entry ends with an open parenthesis, so the caller appends the arguments and the
        /// closing parenthesis. For example, Len + "Name" + ")" gives " LEN(Name)".
        /// </summary>
        public static class Functions {
            public const string Substring = " SUBSTRING(";
            public const string Len = " LEN(";
        }
    }
}
