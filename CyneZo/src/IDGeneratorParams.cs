/*
 * Settings read by IDGenerator.GetNextID: the ID mechanism, the ID table and column, a filter
 * builder and a data store type.
 */
namespace CyneZo
{
    public class IDGeneratorParams
    {
        /// <summary>
        /// GetNextID handles only NextMax and FromTable; CustomFunction and None make it return 0.
        /// </summary>
        public enum cenNewIDMechanism
        {
            cenGetNewID_NextMax = 1,
            cenGetNewID_CustomFunction = 2,
            cenGetNewID_None = 3,
            cenGetNewID_FromTable = 4
        }

        public cenNewIDMechanism NewIDMechanism { get; set; }
        public string IDsTableName { get; set; }
        public string IDsFieldName { get; set; }
        public SQLStatementBuilder IDsFilterWhere { get; set; }
        public VNDataStore.DataStoreType IDsTableDSType { get; set; }
    }
}
