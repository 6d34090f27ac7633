using System;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Gives the assets of an assets project the end of their warranty: an asset bought (a purchase
    /// date) without a warranty end gets the one of its asset type's warranty, Warranty_Period months
    /// after its purchase.
    /// </summary>
    public class WarrantyInfoUpdater
    {
        private readonly VNProject _assets;

        public WarrantyInfoUpdater(VNProject assetsProject)
        {
            _assets = assetsProject;
        }

        public void Update()
        {
            string table = MqCenUtils.BracketString(_assets.MainDataTable);
            DataTable rows = _assets.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT a.[" + Asset.FLD_ID + "], a.[" + Asset.DtsFields.Purchase_Date.Name +
                "], t.[" + Asset.DtsFields.Warranty_Period.Name + "] FROM " + table + " a INNER JOIN " + table + " t ON t.[" + Asset.FLD_ID + "] = a.[" + Asset.DtsFields.AssetType.Name +
                "] WHERE a.[" + Asset.DtsFields.UsageType.Name + "] = @p0 AND a.[" + Asset.DtsFields.Purchase_Date.Name + "] IS NOT NULL AND a.[" +
                Asset.DtsFields.Warranty_Expiry_Date.Name + "] IS NULL AND t.[" + Asset.DtsFields.Warranty_Period.Name + "] > 0", (int)Asset.UsageEnum.Asset).Tables[0];
            foreach (DataRow row in rows.Rows)
            {
                DateTime end = VNDataRow.GetD(row, Asset.DtsFields.Purchase_Date.Name).AddMonths(VNDataRow.GetL(row, Asset.DtsFields.Warranty_Period.Name));
                _assets.Records.GetRecord(VNDataRow.GetL(row, Asset.FLD_ID), false).UpdateField(Asset.DtsFields.Warranty_Expiry_Date, end, "The warranty of its asset type");
            }
            MqEventLog.LogInformation("Gave " + rows.Rows.Count + " assets the end of their warranty.");
        }
    }
}
