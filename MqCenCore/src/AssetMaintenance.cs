/*
 * Reads the assets project's main table with direct SQL and keeps derived values in step.
 * ComputerCartCollection loads the container assets once, when it is made, into a list of plain
 * objects. AssetMaintenance recomputes two kinds of value. One is the organization of allocated
 * assets, taken from their users. The other is the cost of asset types, made of their price plus
 * the prices of their parts. Only records whose stored value differs are written, each update
 * carries a reason text, and the number changed is logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Computer carts: the assets of the asset type Container, each at a location.
    /// </summary>
    public class ComputerCartCollection
    {
        /// <summary>
        /// A plain holder filled from one row; nothing ties it back to the record.
        /// </summary>
        public class ComputerCart
        {
            public int ID { get; set; }
            public string Name { get; set; }
            public int Location { get; set; }
        }

        /// <summary>
        /// The query runs once here, so the list does not follow later changes to the carts.
        /// </summary>
        public ComputerCartCollection(MqCensusSessionCore session)
        {
            VNProject assets = session.Projects.GetResourcesProject();
            // @p0 and @p1 are bound in order to UsageEnum.Asset and AssetTypes.Container; the
            // table name is bracketed by BracketString and the column names inline, and ORDER BY
            // nID leaves the list in ascending ID order.
            DataTable rows = assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM " + MqCenUtils.BracketString(assets.MainDataTable) +
                " WHERE [" + Asset.DtsFields.UsageType.Name + "] = @p0 AND [" + Asset.DtsFields.AssetType.Name + "] = @p1 ORDER BY [" + Asset.FLD_ID + "]",
                (int)Asset.UsageEnum.Asset, (int)Asset.AssetTypes.Container).Tables[0];
            // One ComputerCart per row; with no matching rows the list is empty rather than null.
            ComputerCarts = rows.Rows.Cast<DataRow>().Select(r => new ComputerCart { ID = VNDataRow.GetL(r, Asset.FLD_ID), Name = VNDataRow.Get(r, Asset.DtsFields.Name.Name),
                Location = VNDataRow.GetL(r, Asset.DtsFields.Location.Name) }).ToList();
        }

        public List<ComputerCart> ComputerCarts { get; }
    }

    /// <summary>
    /// Upkeep of the assets' values that follow from other records.
    /// </summary>
    public class AssetMaintenance
    {
        /// <summary>
        /// The session whose projects every method opens again on each call.
        /// </summary>
        private readonly MqCensusSessionCore _session;

        public AssetMaintenance(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Gives the assets allocated to a user the user's organization, for the assets and the users
        /// changed at or after the time (in the projects' history); the number of assets changed.
        /// </summary>
        public int SetAssigneeOrganizationalContext_AssetsOrUsersChangedSince(DateTime since)
        {
            // Both projects are looked up on every call, so the method can run repeatedly without
            // state of its own.
            VNProject assets = _session.Projects.GetResourcesProject();
            VNProject users = _session.Projects.GetUsersProject();
            // The changed IDs go into sets so each row's check below is a lookup; repeated IDs
            // from the history collapse into one.
            HashSet<int> changedUsers = new HashSet<int>(users.Records.GetIDsChangedSince(since));
            HashSet<int> changedAssets = new HashSet<int>(assets.Records.GetIDsChangedSince(since));
            // Takes every record of the project with an allocation above 0, with no usage filter;
            // the changed sets then narrow the rows that are worked on.
            DataTable allocated = assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT [" + Asset.FLD_ID + "], [" + Asset.DtsFields.Allocated_To_Person.Name + "], [" +
                Asset.DtsFields.Organization.Name + "] FROM " + MqCenUtils.BracketString(assets.MainDataTable) + " WHERE [" + Asset.DtsFields.Allocated_To_Person.Name + "] > 0").Tables[0];
            int changed = 0;
            foreach (DataRow row in allocated.Rows)
            {
                int assetID = VNDataRow.GetL(row, Asset.FLD_ID);
                int userID = VNDataRow.GetL(row, Asset.DtsFields.Allocated_To_Person.Name);
                // A row is worked on when either side changed. For example, asset 7 allocated to
                // user 12, where only user 12 changed since the time, is still checked.
                if (!changedAssets.Contains(assetID) && !changedUsers.Contains(userID))
                {
                    continue;
                }
                // Reads the user's record once per qualifying row, so a user with several assets
                // is read several times.
                int organization = new DtsRecord(_session, users, userID).GetFieldValueL(UserAccount.DtsFields.Organization);
                // A user organization of 0 or less leaves the asset's value as it is, and an equal
                // value is not rewritten.
                if (organization > 0 && organization != VNDataRow.GetL(row, Asset.DtsFields.Organization.Name))
                {
                    // The update carries a reason naming the user; changed counts the updates
                    // issued here.
                    assets.Records.GetRecord(assetID, false).UpdateField(Asset.DtsFields.Organization, organization, "The organization of the user " + userID);
                    changed++;
                }
            }
            MqEventLog.LogInformation("Gave " + changed + " assets the organization of their users.");
            return changed;
        }

        /// <summary>
        /// Gives each asset type its cost: its price and the prices of the asset types of its bill of
        /// materials (Required_Assets, their IDs separated by ';'), where that changed.
        /// </summary>
        public void SetAssetTypeCost()
        {
            // Every asset type is read with its price, bill of materials and stored cost in one
            // query.
            VNProject assets = _session.Projects.GetResourcesProject();
            DataTable types = assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT [" + Asset.FLD_ID + "], [" + Asset.DtsFields.Price.Name + "], [" +
                Asset.DtsFields.Required_Assets.Name + "], [" + Asset.DtsFields.Cost.Name + "] FROM " + MqCenUtils.BracketString(assets.MainDataTable) + " WHERE [" +
                Asset.DtsFields.UsageType.Name + "] = @p0", (int)Asset.UsageEnum.AssetType).Tables[0];
            // Maps each asset type's ID to its own price, so parts are priced by price and not by
            // their cost; a part's own parts are not added.
            Dictionary<int, decimal> prices = types.Rows.Cast<DataRow>().ToDictionary(r => VNDataRow.GetL(r, Asset.FLD_ID), r => VNDataRow.GetC(r, Asset.DtsFields.Price.Name));
            int changed = 0;
            foreach (DataRow type in types.Rows)
            {
                // Parts are parsed to ints by IfNullL, and a part with no entry in prices adds 0.
                // For example, price 100 with Required_Assets "8;9", where 8 costs 20 and 9 is not
                // an asset type, gives 120.
                decimal cost = VNDataRow.GetC(type, Asset.DtsFields.Price.Name) + new MultiChoiceValues(VNDataRow.Get(type, Asset.DtsFields.Required_Assets.Name)).Values
                    .Sum(part => prices.TryGetValue(MqCenUtils.IfNullL(part), out decimal price) ? price : 0);
                // Writes when the stored cost is null or differs from the computed one; a stored
                // 120 against a computed 120 is left alone.
                if (type[Asset.DtsFields.Cost.Name] is DBNull || VNDataRow.GetC(type, Asset.DtsFields.Cost.Name) != cost)
                {
                    assets.Records.GetRecord(VNDataRow.GetL(type, Asset.FLD_ID), false).UpdateField(Asset.DtsFields.Cost, cost, "Its price and its bill of materials");
                    changed++;
                }
            }
            // Logs only the number of asset types written, not the ones checked.
            MqEventLog.LogInformation("Set the cost of " + changed + " asset types.");
        }
    }
}
