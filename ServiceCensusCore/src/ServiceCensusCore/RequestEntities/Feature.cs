/*
 * Pairs a numeric ID with a name.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class Feature
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
