using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The projects of a session, as registered in tblProjects of the definitions database.
    /// </summary>
    public class VNProjectCollection : IEnumerable<VNProject>
    {
        public const string TBL_PROJECTS = "tblProjects";

        private readonly List<VNProject> _projects;

        public VNProjectCollection(MqCensusSessionCore session)
        {
            _projects = Read(session, "", new object[0]);
        }

        private static List<VNProject> Read(MqCensusSessionCore session, string where, object[] values)
        {
            DataSet ds = session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery("SELECT * FROM [" + TBL_PROJECTS + "]" + where + " ORDER BY [nID]", values);
            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => new VNProject(session, new VNDataRow(row))).ToList();
        }

        /// <summary>
        /// Reads one project again from the database, by ID or else by name; null when there is none.
        /// </summary>
        public static VNProject Load(MqCensusSessionCore session, int projectID, string projectName)
        {
            List<VNProject> found = projectID > 0
                ? Read(session, " WHERE [nID] = @p0", new object[] { projectID })
                : Read(session, " WHERE [tName] = @p0", new object[] { projectName });
            return found.FirstOrDefault();
        }

        /// <summary>
        /// The first project made from that template, null when there is none.
        /// </summary>
        public VNProject Get(VNProject.ProjTemplate template)
        {
            return _projects.FirstOrDefault(p => p.TemplateID == template);
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.Users);
        }

        public VNProject GetResourcesProject()
        {
            return Get(VNProject.ProjTemplate.Resources);
        }

        public VNProject Get(int projectID)
        {
            return _projects.FirstOrDefault(p => p.ID == projectID);
        }

        public VNProject Get(string projectName)
        {
            return _projects.FirstOrDefault(p => string.Equals(p.Name, projectName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The projects that support the feature, in the order of their IDs.
        /// </summary>
        public List<VNProject> GetProjectListToService(VNProject.ProjectFeature feature)
        {
            return _projects.Where(p => p.SupportsFeature(feature)).ToList();
        }

        public IEnumerator<VNProject> GetEnumerator()
        {
            return _projects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
