namespace ServiceCensusCore
{
    /// <summary>
    /// A value to find in a field given by its ID or, without one, its global ID.
    /// </summary>
    public class DTSValueToMatch
    {
        public int ID { get; set; }
        public string fieldGID { get; set; }
        public string Value { get; set; }
    }
}
