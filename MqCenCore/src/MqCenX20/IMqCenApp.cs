using System;
using CyneZo;
using MqCenCore;
using MqDBTools404;

namespace MqCenX20
{
    /// <summary>
    /// The application as the desktop host hands it to the program: its data stores and the project
    /// it has open.
    /// </summary>
    public interface IMqCenApp
    {
        CMqProject CurrentProject { get; }
        CMqDataStoreCollection DataStores { get; }
        /// <summary>
        /// Makes the project with that ID the current one; false when there is none.
        /// </summary>
        bool OpenProject(object projectID, bool useCache);
    }

    /// <summary>
    /// The application of a session that the program opened itself (a service's trusted session).
    /// </summary>
    public class CMqCenApp : IMqCenApp
    {
        private readonly MqCensusSessionCore _session;

        public CMqCenApp(MqCensusSessionCore session)
        {
            _session = session;
        }

        public CMqProject CurrentProject { get; private set; }

        public CMqDataStoreCollection DataStores
        {
            get
            {
                CMqDataStoreCollection stores = new CMqDataStoreCollection();
                foreach (VNDataStore ds in _session.DataStores.List)
                {
                    stores.Add((int)ds.DSType, ds.MQDataStore);
                }
                return stores;
            }
        }

        public bool OpenProject(object projectID, bool useCache)
        {
            VNProject project = _session.OpenProject(Convert.ToInt32(projectID), useCache);
            if (project != null)
            {
                CurrentProject = project.MqProject;
            }
            return project != null;
        }
    }
}
