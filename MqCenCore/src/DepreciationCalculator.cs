/*
 * Recomputes the Current_Value of every asset-usage record in the resources project that has a
 * purchase date and whose asset type has a positive Depreciation_Period. One self-join query reads
 * each asset's price, its type's cost and its type's period. Each row's remaining value comes from
 * the whole months elapsed. The value is written back only when it differs from the stored one,
 * and the number of changed records is logged.
 */
using System;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Straight-line depreciation of the session's assets: an asset bought (a purchase date) loses its
    /// price (its type's cost when it has none) evenly over its asset type's Depreciation_Period, a
    /// part for each whole month since the purchase, down to nothing. Its Current_Value is what is
    /// left.
    /// </summary>
    public class DepreciationCalculator
    {
        private readonly MqCensusSessionCore _session;

        public DepreciationCalculator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Calculate()
        {
            VNProject assets = _session.Projects.GetResourcesProject();
            string table = MqCenUtils.BracketString(assets.MainDataTable);
            // The table is joined to itself: t is the row named by a's AssetType field, so
            // TypeCost and Depreciation_Period come from the type's record. The WHERE keeps only
            // periods above zero, which the division below relies on.
            DataTable rows = assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT a.[" + Asset.FLD_ID + "], a.[" + Asset.DtsFields.Price.Name + "], a.[" +
                Asset.DtsFields.Purchase_Date.Name + "], a.[" + Asset.DtsFields.Current_Value.Name + "], t.[" + Asset.DtsFields.Cost.Name + "] AS [TypeCost], t.[" +
                Asset.DtsFields.Depreciation_Period.Name + "] FROM " + table + " a INNER JOIN " + table + " t ON t.[" + Asset.FLD_ID + "] = a.[" + Asset.DtsFields.AssetType.Name +
                "] WHERE a.[" + Asset.DtsFields.UsageType.Name + "] = @p0 AND a.[" + Asset.DtsFields.Purchase_Date.Name + "] IS NOT NULL AND t.[" +
                Asset.DtsFields.Depreciation_Period.Name + "] > 0", (int)Asset.UsageEnum.Asset).Tables[0];
            int changed = 0;
            DateTime today = DateTime.Today;
            foreach (DataRow row in rows.Rows)
            {
                decimal price = row[Asset.DtsFields.Price.Name] is DBNull ? VNDataRow.GetC(row, "TypeCost") : VNDataRow.GetC(row, Asset.DtsFields.Price.Name);
                DateTime bought = VNDataRow.GetD(row, Asset.DtsFields.Purchase_Date.Name);
                // Whole months elapsed, one less while the day of the month is not yet reached.
                // Bought on the 15th and today the 10th, twelve months later, gives 12 - 1 = 11. A
                // purchase date still ahead gives a negative count, which the next steps clamp to
                // 0.
                int months = (today.Year - bought.Year) * 12 + today.Month - bought.Month - (today.Day < bought.Day ? 1 : 0);
                int period = VNDataRow.GetL(row, Asset.DtsFields.Depreciation_Period.Name);
                // The remaining fraction is (period - months) / period, floored at 0 once the
                // period is used up. Price 1200, period 36 and months 11 give 1200 * 25 / 36 =
                // 833.33.
                decimal value = Math.Round(price * Math.Max(0, period - Math.Max(0, months)) / period, 2);
                // An empty stored value is always written. A filled one is written only when it
                // differs, so changed counts real updates only.
                if (row[Asset.DtsFields.Current_Value.Name] is DBNull || VNDataRow.GetC(row, Asset.DtsFields.Current_Value.Name) != value)
                {
                    assets.Records.GetRecord(VNDataRow.GetL(row, Asset.FLD_ID), false).UpdateField(Asset.DtsFields.Current_Value, value, "Depreciated over " + period + " months");
                    changed++;
                }
            }
            MqEventLog.LogInformation("Depreciation: " + changed + " of " + rows.Rows.Count + " assets have a new current value.");
        }
    }
}
