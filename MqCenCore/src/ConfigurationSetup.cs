using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Sets up the fields of a project of configuration items that the program adds where they are
    /// missing: a column of the project's records and its row in tblDtsFields.
    /// </summary>
    public class ConfigurationSetup
    {
        private readonly VNProject _project;

        public ConfigurationSetup(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The IsLocked field, which marks an item while a run works on it.
        /// </summary>
        public void RecreateIsLocked()
        {
            AddField(ConfigurationItem.DtsFields.IsLocked, DataType.Number, 0);
        }

        /// <summary>
        /// The fields of an item's run log: Log (its text) and LogLevel.
        /// </summary>
        public void Setup_LogFields()
        {
            AddField(ConfigurationItem.DtsFields.Log, DataType.Text, 4000);
            AddField(ConfigurationItem.DtsFields.LogLevel, DataType.Number, 0);
        }

        private void AddField(DeclaredDtsField field, DataType dataType, int size)
        {
            VNDataStore ds = _project.DataStore(VNDataStore.DataStoreType.Records);
            DBTable table = ds.GetTable(_project.MainDataTable);
            if (!table.FieldExists(field.Name))
            {
                table.AddField(field.Name, dataType, size, "");
                MqEventLog.LogInformation("Added the field " + field.Name + " to the project " + _project.Name);
            }
            if (!_project.Fields.Exists(field.ID))
            {
                ds.ExecuteNonQuery("INSERT INTO [" + FieldCollection.TBL_DTS_FIELDS + "] ([nID], [tName], [nDataType]) VALUES (@p0, @p1, @p2)", -1, field.ID, field.Name, (int)dataType);
            }
        }
    }

    /// <summary>
    /// The marks that runs of configuration items leave in their records.
    /// </summary>
    public static class DtsRecHistoryManager
    {
        /// <summary>
        /// Clears the IsLocked marks of the project's items, so that a run that ended without clearing
        /// its own does not keep its item locked.
        /// </summary>
        public static void DeleteHistoryLocksForRules(VNProject project)
        {
            VNDataStore ds = project?.DataStore(VNDataStore.DataStoreType.Records);
            if (ds != null && ds.GetTable(project.MainDataTable).FieldExists(ConfigurationItem.DtsFields.IsLocked.Name))
            {
                ds.ExecuteNonQuery("UPDATE " + MqCenUtils.BracketString(project.MainDataTable) + " SET [" + ConfigurationItem.DtsFields.IsLocked.Name + "] = 0 WHERE [" +
                    ConfigurationItem.DtsFields.IsLocked.Name + "] <> 0");
            }
        }
    }
}
