using System;
using System.Data;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{

    /// <summary>
    /// This class is intended to figure out how to map the records in the file being imported
    /// from an Excel File.
    /// </summary>
    public class ExcelDataConverter
    {
        public void LoadAdditionalMappings(DataTable records, VNProject tgtProject, ImportRule rule)
        {
            try
            {
                if (records != null)
                {
                    DTSRecordImporter recordImporter = new DTSRecordImporter(rule, tgtProject);
                    foreach (DataColumn col in records.Columns)
                    {
                        // Column names are compared without regard to case. Columns that already
                        // have a mapping are left as they are.
                        if (!rule.MappedFields.Exists(x => x.ExternalFieldName.ToLower() == col.ColumnName.ToLower()))
                        {
                            MqEventLog.LogWarning($"There is no mapping for {col.ColumnName} in the {rule.Name} import rule field mappings.");

                            // Only columns whose name matches a field are auto-mapped. Other
                            // unmapped columns just produce the warning above.
                            recordImporter.AutoMapField_IfSameColumnName(col.ColumnName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
