using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The assets of a session (records of its assets project); List holds those loaded.
    /// </summary>
    public class AssetCollection
    {
        /// <summary>
        /// Which of the assets' values are loaded: Base is the name, type, user, serial number and
        /// external ID.
        /// </summary>
        public enum FieldsSetEnum
        {
            Base = 1
        }

        private readonly MqCensusSessionCore _session;

        public AssetCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public List<Asset> List { get; private set; } = new List<Asset>();

        /// <summary>
        /// The asset with that ID, null when the assets project has no such record.
        /// </summary>
        public Asset GetAsset(int assetID)
        {
            DtsRecord record = _session.Projects.GetResourcesProject().Records.GetRecord(assetID);
            return record == null ? null : new Asset(record);
        }

        /// <summary>
        /// Loads the asset into List, in place of the one loaded before.
        /// </summary>
        public void Load(FieldsSetEnum fields, int assetID)
        {
            List.RemoveAll(a => a.ID == assetID);
            Asset asset = GetAsset(assetID);
            if (asset != null)
            {
                List.Add(asset);
            }
        }

        /// <summary>
        /// Loads every asset (with its serial number and external ID) into List.
        /// </summary>
        public void LoadAllWith_SN_ExtID()
        {
            VNProject assets = _session.Projects.GetResourcesProject();
            DataTable rows = assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM " + MqCenUtils.BracketString(assets.MainDataTable) +
                " WHERE [" + Asset.DtsFields.UsageType.Name + "] = @p0 ORDER BY [" + Asset.FLD_ID + "]", (int)Asset.UsageEnum.Asset).Tables[0];
            List = rows.Rows.Cast<DataRow>().Select(row => new Asset(assets, row)).ToList();
        }
    }
}
