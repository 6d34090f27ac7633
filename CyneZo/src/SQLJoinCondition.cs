namespace CyneZo
{
    /// <summary>
    /// The fields a join matches, with the data stores of their tables.
    /// </summary>
    public class SQLJoinCondition
    {
        public string Field_Left { get; set; }
        public string Field_Right { get; set; }
        public VNDataStore.DataStoreType TableDSType_Left { get; set; }
        public VNDataStore.DataStoreType TableDSType_Right { get; set; }
    }
}
