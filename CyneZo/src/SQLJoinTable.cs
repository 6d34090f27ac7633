namespace CyneZo
{
    /// <summary>
    /// One join of a generated query: TableSource_Left JoinType TableSource_Right ON JoinCondition.
    /// </summary>
    public class SQLJoinTable
    {
        public string JoinType { get; set; }
        public SQLJoinCondition JoinCondition { get; set; }
        public SQLTableSource TableSource_Left { get; set; }
        public SQLTableSource TableSource_Right { get; set; }
    }
}
