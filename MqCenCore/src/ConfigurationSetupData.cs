using System.Linq;
using CyneZo;
using MqUtilsNET;
using CI = MqCenCore.ConfigurationItem.DtsFields;

namespace MqCenCore
{
    /// <summary>
    /// Adds declared fields that a project lacks: the column in its main table and the row in
    /// tblDtsFields.
    /// </summary>
    public class DtsFieldsMgr
    {
        private readonly VNProject _project;

        public DtsFieldsMgr(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Adds the field (text unless another type is given) unless the project has it.
        /// </summary>
        public bool Add(DeclaredDtsField field, DataType dataType = DataType.Text)
        {
            if (_project.Fields.Exists(field.ID))
            {
                return false;
            }
            VNDataStore ds = _project.DataStore(VNDataStore.DataStoreType.Records);
            DBTable table = ds.GetTable(_project.MainDataTable);
            if (!table.FieldExists(field.Name))
            {
                table.AddField(field.Name, dataType, 0, "");
            }
            ds.ExecuteNonQuery("INSERT INTO [" + FieldCollection.TBL_DTS_FIELDS + "] ([nID], [tName], [nDataType]) VALUES (@p0, @p1, @p2)", -1, field.ID, field.Name, (int)dataType);
            MqEventLog.LogInformation("Added the field " + field.Name + " (" + field.ID + ") to " + _project.Name);
            _project.Reload();
            return true;
        }
    }

    /// <summary>
    /// Makes the configuration items the program comes with.
    /// </summary>
    public class ConfigurationSetupData
    {
        /// <summary>
        /// The record IDs of the items made here.
        /// </summary>
        public static class WELL_KNOW_ITEM_ID
        {
            public const int IMPORT_LOCATIONS_FROM_EXCEL = 28;
            public const int IMPORT_USERS_FROM_EXCEL = 30;
            public const int IMPORT_ASSETS_FROM_EXCEL = (int)ConfigurationItem.RecordIDs.ASSET_IMPORTER;
        }

        private readonly VNProject _project;

        public ConfigurationSetupData(VNProject configurationProject)
        {
            _project = configurationProject;
        }

        /// <summary>
        /// The rule that imports assets from Excel files (enabled, every hour), with the mappings of
        /// the columns Name, Asset Type and Allocated to Person, unless it is there.
        /// </summary>
        public void Setup_ImportAssetsFromExcel()
        {
            int id = WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL;
            if (_project.Records.Exists(id))
            {
                return;
            }
            VNDataStore ds = _project.DataStore(VNDataStore.DataStoreType.Records);
            FieldValueCollection values = _project.FieldValuesToSave();
            values.Add(CI.Name, "Import assets from Excel");
            values.Add(CI.EntityType, (int)ImportRule.ImportEntityType.Asset);
            values.Add(CI.SourceType, (int)ImportRule.SourceSystemType.Excel);
            values.Add(CI.Enabled, (int)YesNo.Values.Yes);
            values.Add(CI.Interval, 1);
            values.Add(CI.IntervalUnits, (int)ScheduledTask.IntervalUnitsEnum.Hours);
            ds.ExecuteNonQuery("INSERT INTO " + MqCenUtils.BracketString(_project.MainDataTable) + " ([" + DtsRecordCollection.FLD_ID + "]) VALUES (@p0)", -1, id);
            _project.Records.GetRecord(id, false).Update(values);
            int mapping = 0;
            foreach (var map in new[] { new { Column = "Name", Field = Asset.DtsFields.Name }, new { Column = "Asset Type", Field = Asset.DtsFields.AssetType },
                new { Column = "Allocated to Person", Field = Asset.DtsFields.Allocated_To_Person } })
            {
                ds.ExecuteNonQuery("INSERT INTO [" + MappedField.TBL_MAPPING_FIELD + "] ([nMappingID], [nID], [nFieldID], [tExternalFieldName]) VALUES (@p0, @p1, @p2, @p3)", -1,
                    MqCenUtils.IfNullL(ds.ExecuteScalar("SELECT MAX([nMappingID]) FROM [" + MappedField.TBL_MAPPING_FIELD + "]")) + 1, id, map.Field.ID, map.Column);
                mapping++;
            }
            MqEventLog.LogInformation("Made the configuration item " + id + " (import assets from Excel) with " + mapping + " mappings.");
        }
    }
}
