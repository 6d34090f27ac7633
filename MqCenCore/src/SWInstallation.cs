using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An installation of software: a record of the software inventory project (template
    /// SWInventory), naming the software asset instance it uses (an asset of the assets project) and
    /// that software's asset type.
    /// </summary>
    public class SWInstallation
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Asset_Instance = new DeclaredDtsField(2, "Asset_Instance");
            public static readonly DeclaredDtsField Asset_Type = new DeclaredDtsField(3, "Asset_Type");
        }

        public int ID { get; set; }
        public int AssetInstance { get; set; }
        public int AssetType { get; set; }
    }

    /// <summary>
    /// The installations of the session's software inventory project; with load set, all of them
    /// are read at once.
    /// </summary>
    public class SWInstallationsCollection
    {
        private readonly MqCensusSessionCore _session;

        public SWInstallationsCollection(MqCensusSessionCore session, bool load)
        {
            _session = session;
            if (load)
            {
                Load("");
            }
        }

        public List<SWInstallation> List { get; private set; } = new List<SWInstallation>();

        /// <summary>
        /// Reads the installations meeting the condition (on the project's main table; all without one).
        /// </summary>
        public void Load(string condition)
        {
            VNProject project = _session.Projects.Get(VNProject.ProjTemplate.SWInventory);
            DataTable rows = project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery("SELECT * FROM " + MqCenUtils.BracketString(project.MainDataTable) +
                (string.IsNullOrWhiteSpace(condition) ? "" : " WHERE " + condition) + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]").Tables[0];
            List = rows.Rows.Cast<DataRow>().Select(r => new SWInstallation { ID = VNDataRow.GetL(r, DtsRecordCollection.FLD_ID),
                AssetInstance = VNDataRow.GetL(r, SWInstallation.DtsFields.Asset_Instance.Name), AssetType = VNDataRow.GetL(r, SWInstallation.DtsFields.Asset_Type.Name) }).ToList();
        }

        /// <summary>
        /// Gives the software asset instance of each installation meeting the condition the asset type
        /// of the installation where it has another, so that what is filtered by the installations'
        /// type holds for their instances too.
        /// </summary>
        public void ReconcileWithAssetInstances(string condition)
        {
            Load(condition);
            VNProject assets = _session.Projects.GetResourcesProject();
            int changed = 0;
            foreach (SWInstallation installation in List.Where(i => i.AssetInstance > 0 && i.AssetType > 0))
            {
                DtsRecord instance = assets.Records.GetRecord(installation.AssetInstance);
                if (instance != null && instance.GetFieldValueL(Asset.DtsFields.AssetType) != installation.AssetType)
                {
                    instance.UpdateField(Asset.DtsFields.AssetType, installation.AssetType, "The asset type of its installation " + installation.ID);
                    changed++;
                }
            }
            MqEventLog.LogInformation("Reconciled " + List.Count + " installations: " + changed + " asset instances got their installations' asset type.");
        }
    }
}
