using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The program's features that a group's users may use: rows of tblGroupFeatures in the groups
    /// data store, by the feature's ID (GroupFeature.Features).
    /// </summary>
    public class GroupFeature
    {
        public const string TBL_GROUP_FEATURES = "tblGroupFeatures";

        /// <summary>
        /// The IDs of the features; an installation names them in tblGroupFeatures.
        /// </summary>
        public enum Features
        {
        }
    }

    /// <summary>
    /// A feature given to one of the user's groups.
    /// </summary>
    public class Feature
    {
        public GroupFeature.Features ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The features of a session's user: those given to the groups named in his account's Groups
    /// field, once for each group that has them.
    /// </summary>
    public class FeatureCollection : IEnumerable<Feature>
    {
        private readonly List<Feature> _features = new List<Feature>();

        public FeatureCollection(MqCensusSessionCore session)
        {
            UserAccount user = session.Projects?.GetUsersProject() == null ? null : session.UserAccounts.FirstWithLogonName(session.GetUserName(), true);
            List<string> groups = user?.Groups ?? new List<string>();
            if (groups.Count > 0)
            {
                string sql = "SELECT f.[nFeatureID], f.[tFeatureName] FROM [" + GroupFeature.TBL_GROUP_FEATURES + "] f INNER JOIN [" + UserGroupCollection.TBL_GROUPS +
                    "] g ON g.[nID] = f.[nGroupID] WHERE " + DtsRecordCollection.InParameters("UPPER(g.[tName])", groups.Count, 0) + " ORDER BY f.[nFeatureID]";
                DataSet ds = session.DataStore(VNDataStore.DataStoreType.Groups).ExecuteQuery(sql, groups.Select(g => (object)g.ToUpperInvariant()).ToArray());
                _features.AddRange(ds.Tables[0].Rows.Cast<DataRow>().Select(row => new Feature
                {
                    ID = (GroupFeature.Features)VNDataRow.GetL(row, "nFeatureID"),
                    Name = VNDataRow.Get(row, "tFeatureName")
                }));
            }
        }

        public bool Exists(GroupFeature.Features feature)
        {
            return _features.Any(f => f.ID == feature);
        }

        public IEnumerator<Feature> GetEnumerator()
        {
            return _features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
