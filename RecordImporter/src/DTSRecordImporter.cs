/*
 * Decides which incoming column names can be imported under an import rule's field mappings. When
 * a column is unmapped but the project has a field by that name, it adds a mapping in memory. The
 * constructor loads the rule's mappings through SetMappedFields before IsImportable is used.
 * IsImportable checks them case-insensitively and falls back to AutoMapField_IfSameColumnName,
 * which adds to the rule's MappedFields without saving anything here.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using CyneZo;

namespace RecordImporter
{
    public class DTSRecordImporter
    {
        private List<MappedField> _mappedFields;
        public ImportRule _importRule { get; set; }
        private readonly VNProject _project;
        private readonly FieldCollection _fields;
        public DTSRecordImporter(ImportRule importRule, VNProject project)
        {
            // With a null rule nothing is set, so later IsImportable calls hit a null list, throw
            // inside their try block and return false.
            if (importRule!=null)
            {
                _importRule = importRule;
                _mappedFields = new List<MappedField>();
                // SetMappedFields uses only _importRule, so it may run before _project is
                // assigned; AutoMapField_IfSameColumnName is the member that needs _project.
                SetMappedFields();
                _project  = project;
                _fields= _project.Fields;
            }
        }
        private void SetMappedFields()
        {
            try
            {
                // Mappings must be loaded on the rule before its MappedFields list is read; a
                // failure is logged and leaves the empty list created in the constructor.
                _importRule.GetMappedFields();  
                _mappedFields = _importRule.MappedFields;
            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
        }

        public bool IsImportable(string column)
        {
            bool returnValue = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(column)) {
                    // Both sides are lowered before comparing, so column "Serial" matches a
                    // mapping named "SERIAL".
                    returnValue = _mappedFields.Exists(c=> c.ExternalFieldName.ToLower()==column.ToLower());
                    if (!returnValue)
                    {
                        returnValue=AutoMapField_IfSameColumnName(column);
                        if (returnValue)
                        {
                            MqEventLog.LogInformationDebug($"Column:{column} was added to the mappings because the name matches");
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"Column:{column} was found in MappedFields");
                    }
                }
            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
            return returnValue;
        }
        /// <summary>
        /// Rechecks the rule's own list, then looks up a project field by the column's name. For
        /// example, an unmapped column "Model" with a project field "Model" gets an in-memory
        /// mapping to that field's ID and returns true, while an unknown name returns false after a
        /// warning.
        /// </summary>
        public bool AutoMapField_IfSameColumnName(string columnNameToImport)
        {
            bool returnValue = false;
            try
            {
                if (!_importRule.MappedFields.Exists(x => x.ExternalFieldName.ToLower() == columnNameToImport.ToLower()))
                {
                    MqEventLog.LogWarning("There is no mapping for " + columnNameToImport + " in the " + _importRule.Name + " import rule field mappings.");
                    Field field = _project.Fields.GetField(columnNameToImport, false);
                    
                    if (field != null)
                    {
                        MappedField mappedField = new MappedField(_project.Session, _importRule.ID)
                        {
                            ExternalFieldName = columnNameToImport,
                            FieldID = field.ID,
                        };
                        MqEventLog.LogInformation("Adding mapping in memory for " + columnNameToImport + " to " + field.ID);
                        _importRule.MappedFields.Add(mappedField);
                        returnValue = true;
                    }
                }

            }
            catch (Exception ex)
            {

                MqEventLog.LogError(ex);
            }
            return returnValue;
        }
    }
}
