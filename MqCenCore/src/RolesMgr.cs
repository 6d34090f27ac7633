using MqUtilsNET;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A role a user has: his department or his job (tblRoles in the users database, the choices of
    /// the Department and JobTitle fields).
    /// </summary>
    public class Role
    {
        public enum Type
        {
            Department = 1,
            User = 2
        }

        public enum Status
        {
            Active = 1, ACTIVE = 1,
            Inactive = 2
        }
    }

    /// <summary>
    /// The roles of a session, found and added by name.
    /// </summary>
    public class RolesMgr
    {
        public const string TBL_ROLES = "tblRoles";

        private readonly MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNDataStore DataStore => _session.GetUsersDataStore();

        /// <summary>
        /// Whether a role of the type has that name, compared without case.
        /// </summary>
        public bool Exists(Role.Type type, string name)
        {
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM [" + TBL_ROLES + "] WHERE [nType] = @p0 AND UPPER([tName]) = UPPER(@p1)", (int)type, (name ?? "").Trim())) > 0;
        }

        /// <summary>
        /// Adds an active role of the type with that name; its new ID.
        /// </summary>
        public int Add(Role.Type type, string name)
        {
            int id = MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT MAX([nID]) FROM [" + TBL_ROLES + "]")) + 1;
            DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_ROLES + "] ([nID], [tName], [nType], [nStatus]) VALUES (@p0, @p1, @p2, @p3)", -1, id, (name ?? "").Trim(), (int)type, (int)Role.Status.Active);
            MqEventLog.LogInformation("Added the " + type + " role " + name + " (" + id + ")");
            return id;
        }
    }
}
