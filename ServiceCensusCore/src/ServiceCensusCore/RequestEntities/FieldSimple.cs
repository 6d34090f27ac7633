/*
 * Pairs a field's numeric ID with its caption; AddAssetItems lists these.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class FieldSimple
    {
        public int ID { get; set; }
        public string Caption { get; set; }
    }
}
