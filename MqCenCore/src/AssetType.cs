using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An asset type: a record of the assets project with the usage type AssetType. It says how its
    /// assets are allocated when requested and which requests need approval.
    /// </summary>
    public class AssetType
    {
        /// <summary>
        /// How an approved request is met (the Allocation_Rule field): an asset from stock, a new
        /// asset made for it, or other actions (by hand).
        /// </summary>
        public enum RequestAllocationRuleType
        {
            NotApplicable = 0,
            RequestApproved = 1,
            FollowApproval = 2,
            OtherActions = 3
        }

        /// <summary>
        /// Which requests need approval (the Approval_Needed_For field).
        /// </summary>
        public enum ApprovalNeededFor
        {
            None = 0,
            AssetRequest = 1,
            RoleAssignment = 2,
            Both = 3
        }

        public AssetType(DtsRecord record)
        {
            ID = record.ID;
            Name = record.GetFieldValueS(Asset.DtsFields.Name);
            AllocationRule = (RequestAllocationRuleType)record.GetFieldValueL(Asset.DtsFields.Allocation_Rule);
        }

        public int ID { get; }
        public string Name { get; }
        public RequestAllocationRuleType AllocationRule { get; }
    }

    /// <summary>
    /// The asset types of a session, read by Load.
    /// </summary>
    public class AssetTypeCollection
    {
        private readonly MqCensusSessionCore _session;

        public AssetTypeCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The asset types of the project's session, loaded.
        /// </summary>
        public AssetTypeCollection(VNProject assetsProject) : this(assetsProject.Session)
        {
            Load();
        }

        public List<AssetType> List { get; private set; } = new List<AssetType>();

        public void Load()
        {
            VNProject assets = _session.Projects.GetResourcesProject();
            int[] ids = assets.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [" + Asset.FLD_ID + "] FROM " + MqCenUtils.BracketString(assets.MainDataTable) +
                " WHERE [" + Asset.DtsFields.UsageType.Name + "] = @p0 ORDER BY [" + Asset.FLD_ID + "]", (int)Asset.UsageEnum.AssetType);
            List = ids.Select(id => new AssetType(new DtsRecord(_session, assets, id))).ToList();
        }

        /// <summary>
        /// The loaded asset type with that name, compared without case; null when there is none.
        /// </summary>
        public AssetType Get(string name)
        {
            return List.FirstOrDefault(t => string.Equals(t.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public bool Exists(string name)
        {
            return Get(name) != null;
        }

        /// <summary>
        /// The models of the session's assets, with the asset types their assets have.
        /// </summary>
        public AssetModelCollection AssetModels => new AssetModelCollection(_session);

        /// <summary>
        /// Gives each loaded asset type of the assets project the number of its assets (Total_Assets)
        /// and what they cost (Total_Cost: the price of each, the type's cost for one without a
        /// price), the expenses on that type.
        /// </summary>
        public void CalculateTotals(VNProject assetsProject)
        {
            VNDataStore ds = assetsProject.DataStore(VNDataStore.DataStoreType.Records);
            foreach (AssetType type in List)
            {
                DtsRecord record = assetsProject.Records.GetRecord(type.ID, false);
                decimal typeCost = record.GetFieldValueC(Asset.DtsFields.Cost);
                DataTable assets = ds.ExecuteQuery("SELECT [" + Asset.DtsFields.Price.Name + "] FROM " + MqCenUtils.BracketString(assetsProject.MainDataTable) + " WHERE [" +
                    Asset.DtsFields.UsageType.Name + "] = @p0 AND [" + Asset.DtsFields.AssetType.Name + "] = @p1", (int)Asset.UsageEnum.Asset, type.ID).Tables[0];
                decimal totalCost = assets.Rows.Cast<DataRow>().Sum(r => r[0] is DBNull ? typeCost : MqCenUtils.IfNullCurrency(r[0]));
                if (record.GetFieldValueL(Asset.DtsFields.Total_Assets) != assets.Rows.Count || record.GetFieldValueC(Asset.DtsFields.Total_Cost) != totalCost)
                {
                    FieldValueCollection values = record.FieldValuesToSave();
                    values.Add(Asset.DtsFields.Total_Assets, assets.Rows.Count);
                    values.Add(Asset.DtsFields.Total_Cost, totalCost);
                    record.Update(values);
                }
            }
            MqEventLog.LogInformation("Calculated the totals of " + List.Count + " asset types.");
        }
    }
}
