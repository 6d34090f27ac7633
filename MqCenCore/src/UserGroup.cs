using System;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A group the program itself knows by name.
    /// </summary>
    public class DeclaredUserGroup
    {
        public DeclaredUserGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// A group of users (a row of tblGroups in the groups data store); users belong to the groups
    /// named in their Groups field.
    /// </summary>
    public class UserGroup
    {
        public static class BuiltinGroups
        {
            public static readonly DeclaredUserGroup Users = new DeclaredUserGroup("Users");
            public static readonly DeclaredUserGroup Employees = new DeclaredUserGroup("Employees");
            public static readonly DeclaredUserGroup Teachers = new DeclaredUserGroup("Teachers");
            public static readonly DeclaredUserGroup Students = new DeclaredUserGroup("Students");
        }

        public UserGroup(int id, string groupName)
        {
            ID = id;
            GroupName = groupName;
        }

        public int ID { get; }
        public string GroupName { get; }

        /// <summary>
        /// The built-in group of a category given by name (Student, Teacher, Employee, Staff, Admin) or
        /// by its ID; "" when the category has none or the session has no such group.
        /// </summary>
        public static string GetFromCategory(string category, MqCensusSessionCore session)
        {
            string text = (category ?? "").Trim();
            DeclaredUserGroup group = null;
            if (int.TryParse(text, out int id))
            {
                text = Enum.GetName(typeof(UserAccount.CategoryEnum), id) ?? "";
            }
            text = text.ToUpperInvariant();
            if (text.Contains("STUDENT"))
            {
                group = BuiltinGroups.Students;
            }
            else if (text.Contains("TEACHER"))
            {
                group = BuiltinGroups.Teachers;
            }
            else if (text.Contains("EMPLOYEE") || text.Contains("STAFF") || text.Contains("ADMIN"))
            {
                group = BuiltinGroups.Employees;
            }
            return group != null && session.UserGroups.Get(group.Name) != null ? group.Name : "";
        }

        /// <summary>
        /// The category of a user in these groups: Student, Teacher or Employee, "" for none of them.
        /// </summary>
        public static string GetCategoryFromGroups(string[] groups)
        {
            bool In(DeclaredUserGroup g) => groups != null && groups.Any(name => string.Equals((name ?? "").Trim(), g.Name, StringComparison.OrdinalIgnoreCase));
            return In(BuiltinGroups.Students) ? UserAccount.CategoryEnum.Student.ToString()
                : In(BuiltinGroups.Teachers) ? "Teacher"
                : In(BuiltinGroups.Employees) ? UserAccount.CategoryEnum.Employee.ToString() : "";
        }
    }

    /// <summary>
    /// The groups of a session, in tblGroups of its groups data store.
    /// </summary>
    public class UserGroupCollection
    {
        public const string TBL_GROUPS = "tblGroups";

        private readonly MqCensusSessionCore _session;

        public UserGroupCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The group with that name, compared without case; null when there is none.
        /// </summary>
        public UserGroup Get(string groupName)
        {
            VNDataRow row = _session.DataStore(VNDataStore.DataStoreType.Groups).GetRow(
                "SELECT [nID], [tName] FROM [" + TBL_GROUPS + "] WHERE UPPER([tName]) = UPPER(@p0)", (groupName ?? "").Trim());
            return row == null ? null : new UserGroup(row.GetL("nID"), row.Get("tName"));
        }
    }
}
