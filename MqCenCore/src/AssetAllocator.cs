using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Allocates assets of a type to people as the type's allocation rule says: from stock (assets
    /// of the type allocated to no one), or a new asset made for the person.
    /// </summary>
    public class AssetAllocator
    {
        public const string TBL_EMP_RES = "tblEmpRes";

        private readonly VNProject _assets;

        public AssetAllocator(VNProject assetsProject)
        {
            _assets = assetsProject;
        }

        private VNDataStore DataStore => _assets.DataStore(VNDataStore.DataStoreType.Records);

        /// <summary>
        /// Allocates an asset of the type to the person: a new one when the rule is FollowApproval,
        /// otherwise one from stock, or a new one when there is none in stock and createIfNoStock is
        /// set. Types allocated by other actions get none. The asset's ID, 0 when none was allocated;
        /// message says what was done.
        /// </summary>
        public int AssignBasedOnAllocationRule(int assetTypeID, int personID, bool createIfNoStock, ref string message)
        {
            AssetType type = new AssetType(new DtsRecord(_assets.Session, _assets, assetTypeID));
            if (type.AllocationRule == AssetType.RequestAllocationRuleType.OtherActions)
            {
                message = "Assets of the type " + type.Name + " are allocated by other actions.";
                return 0;
            }
            int assetID = 0;
            if (type.AllocationRule != AssetType.RequestAllocationRuleType.FollowApproval)
            {
                assetID = MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT TOP 1 [" + Asset.FLD_ID + "] FROM " + MqCenUtils.BracketString(_assets.MainDataTable) +
                    " WHERE [" + Asset.DtsFields.UsageType.Name + "] = @p0 AND [" + Asset.DtsFields.AssetType.Name + "] = @p1 AND ([" +
                    Asset.DtsFields.Allocated_To_Person.Name + "] IS NULL OR [" + Asset.DtsFields.Allocated_To_Person.Name + "] = 0) ORDER BY [" + Asset.FLD_ID + "]",
                    (int)Asset.UsageEnum.Asset, assetTypeID));
            }
            if (assetID <= 0 && (createIfNoStock || type.AllocationRule == AssetType.RequestAllocationRuleType.FollowApproval))
            {
                FieldValueCollection values = _assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Name, type.Name);
                values.Add(Asset.DtsFields.AssetType, assetTypeID);
                values.Add(Asset.DtsFields.UsageType, (int)Asset.UsageEnum.Asset);
                assetID = _assets.Records.Create(values);
            }
            if (assetID <= 0)
            {
                message = "There is no asset of the type " + type.Name + " in stock.";
                return 0;
            }
            Allocate(assetID, personID);
            message = "The asset " + assetID + " of the type " + type.Name + " is allocated to the person " + personID + ".";
            return assetID;
        }

        /// <summary>
        /// Allocates an asset of the requested asset's type to the person it is allocated to.
        /// </summary>
        public int ProcessRequestedAsset(Asset requested)
        {
            string message = "";
            int assetID = AssignBasedOnAllocationRule(requested.AssetType, requested.AllocatedToPerson, false, ref message);
            MqEventLog.LogInformation("Request " + requested.ID + ": " + message);
            return assetID;
        }

        /// <summary>
        /// Allocates the asset to the person and links it to him in tblEmpRes.
        /// </summary>
        public void Allocate(int assetID, int personID)
        {
            new DtsRecord(_assets.Session, _assets, assetID).UpdateField(Asset.DtsFields.Allocated_To_Person, personID);
            if (MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM [" + TBL_EMP_RES + "] WHERE [nEmpID] = @p0 AND [nResID] = @p1", personID, assetID)) == 0)
            {
                DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_EMP_RES + "] ([nEmpID], [nResID]) VALUES (@p0, @p1)", -1, personID, assetID);
            }
        }
    }
}
