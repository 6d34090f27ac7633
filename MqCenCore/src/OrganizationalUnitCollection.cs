using System;
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The organizational units of the devices (tblOrganizationalUnits in the definitions database,
    /// the choices of the assets' Organizational_Unit field), with their settings for the upkeep of
    /// their assets: nNotSeenRecentlyDays, the days after a device's last synchronization at its
    /// source (Source_Timestamp) that it has not been seen recently.
    /// </summary>
    public class OrganizationalUnitCollection
    {
        public const string TBL_ORGANIZATIONAL_UNITS = "tblOrganizationalUnits";

        private readonly MqCensusSessionCore _session;

        public OrganizationalUnitCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Marks the assets of each unit that has a number of days and were last synchronized longer
        /// ago than that as not seen recently (NeedsAttention_NotSeenRecently Yes), and clears the
        /// mark of those synchronized since.
        /// </summary>
        public void ExecuteAssetMaintenanceTasks()
        {
            DataTable units = _session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery("SELECT [tName], [nNotSeenRecentlyDays] FROM [" + TBL_ORGANIZATIONAL_UNITS +
                "] WHERE [nNotSeenRecentlyDays] > @p0", 0).Tables[0];
            VNProject assets = _session.Projects.GetResourcesProject();
            VNDataStore ds = assets.DataStore(VNDataStore.DataStoreType.Records);
            string select = "SELECT [" + Asset.FLD_ID + "] FROM " + MqCenUtils.BracketString(assets.MainDataTable) + " WHERE [" + Asset.DtsFields.Organizational_Unit.Name + "] = @p0 AND [" +
                Asset.DtsFields.UsageType.Name + "] = @p1 AND [" + Asset.DtsFields.Source_Timestamp.Name + "] ";
            string mark = "[" + Asset.DtsFields.NeedsAttention_NotSeenRecently.Name + "]";
            foreach (DataRow unit in units.Rows)
            {
                string name = VNDataRow.Get(unit, "tName");
                int days = VNDataRow.GetL(unit, "nNotSeenRecentlyDays");
                DateTime since = DateTime.Now.AddDays(-days);
                int[] notSeen = ds.Execute_GetIDs(select + "< @p2 AND (" + mark + " IS NULL OR " + mark + " <> @p3)", name, (int)Asset.UsageEnum.Asset, since, (int)YesNo.Values.Yes);
                int[] seenAgain = ds.Execute_GetIDs(select + ">= @p2 AND " + mark + " = @p3", name, (int)Asset.UsageEnum.Asset, since, (int)YesNo.Values.Yes);
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.NeedsAttention_NotSeenRecently, (int)YesNo.Values.Yes, "Not synchronized for " + days + " days (" + name + ")");
                assets.Records.Update(notSeen, values);
                values.Add(Asset.DtsFields.NeedsAttention_NotSeenRecently, (int)YesNo.Values.No, "Synchronized again");
                assets.Records.Update(seenAgain, values);
                MqEventLog.LogInformation("Assets of " + name + " not seen recently: " + notSeen.Length + " marked, " + seenAgain.Length + " seen again.");
            }
        }
    }
}
