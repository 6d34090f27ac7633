using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A value an import rule gives a field of every record it imports: a row of
    /// tblImp_DefaultValues (nID is the rule's ID). ConditionValue marks where the default came from
    /// or when it applies.
    /// </summary>
    public class ImportDefaultValueField
    {
        public const string TBL_DEFAULT_VALUES = "tblImp_DefaultValues";

        public ImportDefaultValueField(MqCensusSessionCore session, int dataType)
        {
            Session = session;
            DataType = dataType;
        }

        public MqCensusSessionCore Session { get; }
        public int DataType { get; set; }
        public int FieldID { get; set; }
        public string DefaultValue { get; set; } = "";
        public string ConditionValue { get; set; } = "";
    }

    /// <summary>
    /// The default values of an import rule.
    /// </summary>
    public class ImportDefaultValueFieldCollection
    {
        public List<ImportDefaultValueField> List { get; } = new List<ImportDefaultValueField>();

        public static ImportDefaultValueFieldCollection Load(MqCensusSessionCore session, int ruleID)
        {
            ImportDefaultValueFieldCollection values = new ImportDefaultValueFieldCollection();
            VNDataStore ds = session.Settings.ConfigurationProject?.DataStore(VNDataStore.DataStoreType.Records);
            if (ds != null && ruleID > 0)
            {
                foreach (DataRow row in ds.ExecuteQuery("SELECT * FROM [" + ImportDefaultValueField.TBL_DEFAULT_VALUES + "] WHERE [nID] = @p0 ORDER BY [nFieldID]", ruleID).Tables[0].Rows)
                {
                    values.List.Add(new ImportDefaultValueField(session, VNDataRow.GetL(row, "nDataType"))
                    {
                        FieldID = VNDataRow.GetL(row, "nFieldID"),
                        DefaultValue = VNDataRow.Get(row, "tDefaultValue"),
                        ConditionValue = VNDataRow.Get(row, "tConditionValue")
                    });
                }
            }
            return values;
        }

        /// <summary>
        /// The defaults of the project's fields as values to save.
        /// </summary>
        public FieldValueCollection GetFieldValueCollection(VNProject project)
        {
            FieldValueCollection values = new FieldValueCollection(project);
            foreach (ImportDefaultValueField value in List.Where(v => project.Fields.Exists(v.FieldID)))
            {
                values.Add(value.FieldID, value.DefaultValue);
            }
            return values;
        }
    }
}
