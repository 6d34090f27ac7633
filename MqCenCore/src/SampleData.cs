using System.Collections.Generic;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The sample records an installation comes with to show the program: the records whose
    /// SampleData column is 1, in the main table of any of the session's projects.
    /// </summary>
    public class SampleData
    {
        public const string FLD_SAMPLE_DATA = "SampleData";

        private readonly MqCensusSessionCore _session;

        public SampleData(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Deletes the sample records of every project.
        /// </summary>
        public void Remove()
        {
            foreach (VNProject project in _session.Projects)
            {
                VNDataStore ds = project.DataStore(VNDataStore.DataStoreType.Records);
                if (ds.GetTable(project.MainDataTable).FieldExists(FLD_SAMPLE_DATA))
                {
                    int[] ids = ds.Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(project.MainDataTable) + " WHERE [" + FLD_SAMPLE_DATA + "] = @p0", 1);
                    List<string> errors = new List<string>();
                    if (ids.Length > 0 && project.Records.Delete(ids, ref errors))
                    {
                        MqEventLog.LogInformation("Removed " + ids.Length + " sample records of " + project.Name);
                    }
                }
            }
        }
    }
}
