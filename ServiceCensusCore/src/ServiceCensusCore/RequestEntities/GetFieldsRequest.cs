/*
 * Carries a view ID, a feature ID and a context string as request parameters.
 */
namespace ServiceCensusCore.RequestEntities
{
    public class GetFieldsRequest
    {
        public int ViewID { get; set; }
        public int FeatureID { get; set; }
        public string Context { get; set; }
    }
}
