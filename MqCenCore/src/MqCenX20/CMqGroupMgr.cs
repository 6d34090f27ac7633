using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqCenCore;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenX20
{
    public interface IMqGroupMgr
    {
        void Initialize(object groupsDataStore);
        object GetGroups(bool groupIDs, int userID, ref object reserved);
    }

    /// <summary>
    /// The user groups in the groups data store: a user's groups are the names in the Groups field of
    /// his row in tblUser, the groups themselves the rows of tblGroups.
    /// </summary>
    public class CMqGroupMgr : IMqGroupMgr
    {
        private VNDataStore _groupsDS;

        public void Initialize(object groupsDataStore)
        {
            _groupsDS = new VNDataStore((CMqDataStore)groupsDataStore);
        }

        /// <summary>
        /// The names of the user's groups, or their IDs in tblGroups when groupIDs is set.
        /// </summary>
        public object GetGroups(bool groupIDs, int userID, ref object reserved)
        {
            string[] names = MqCenUtils.IfNull(_groupsDS.ExecuteScalar("SELECT [" + UserAccount.DtsFields.Groups.Name + "] FROM [" + UserAccountCollection.TBL_USER + "] WHERE [nID] = @p0", userID))
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).ToArray();
            if (!groupIDs)
            {
                return names.Cast<object>().ToArray();
            }
            List<object> ids = new List<object>();
            foreach (string name in names)
            {
                object id = _groupsDS.ExecuteScalar("SELECT [nID] FROM [" + UserGroupCollection.TBL_GROUPS + "] WHERE [tName] = @p0", name);
                if (id != null && !(id is DBNull))
                {
                    ids.Add(MqCenUtils.IfNullL(id));
                }
            }
            return ids.ToArray();
        }
    }
}
