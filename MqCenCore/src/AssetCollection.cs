namespace MqCenCore
{
    /// <summary>
    /// The assets of a session (records of its assets project).
    /// </summary>
    public class AssetCollection
    {
        private readonly MqCensusSessionCore _session;

        public AssetCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The asset with that ID, null when the assets project has no such record.
        /// </summary>
        public Asset GetAsset(int assetID)
        {
            DtsRecord record = _session.Projects.GetResourcesProject().Records.GetRecord(assetID);
            return record == null ? null : new Asset(record);
        }
    }
}
