using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The models of the assets (their Model field), each with the asset type of its assets.
    /// </summary>
    public class AssetModelCollection
    {
        private readonly MqCensusSessionCore _session;

        public AssetModelCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The asset type most of the assets of the model have (compared without case), 0 for a model
        /// no asset with a type has.
        /// </summary>
        public int GetAssetTypeFromModel(string model)
        {
            VNProject assets = _session.Projects.GetResourcesProject();
            if (assets == null || string.IsNullOrWhiteSpace(model))
            {
                return 0;
            }
            string type = MqCenUtils.BracketString(Asset.DtsFields.AssetType.Name);
            return MqCenUtils.IfNullL(assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar("SELECT TOP 1 " + type + " FROM " + MqCenUtils.BracketString(assets.MainDataTable) +
                " WHERE [" + Asset.DtsFields.UsageType.Name + "] = @p0 AND UPPER([" + Asset.DtsFields.Model.Name + "]) = UPPER(@p1) AND " + type + " > 0 GROUP BY " + type +
                " ORDER BY COUNT(*) DESC, " + type, (int)Asset.UsageEnum.Asset, model.Trim()));
        }
    }
}
