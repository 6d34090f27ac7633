using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    public static class DtsFieldDefaultValue
    {
        /// <summary>
        /// The kinds of default value of a field (nType of tblDtsFieldDefaultValues): a fixed value.
        /// Any stands for all kinds.
        /// </summary>
        public enum Type
        {
            Any = 0,
            Fixed = 1
        }
    }

    /// <summary>
    /// The values a project's new records get for fields they are made without: a row of
    /// tblDtsFieldDefaultValues in the project's database for each field that has one.
    /// </summary>
    public class DefaultValuesGenerator
    {
        public const string TBL_DEFAULT_VALUES = "tblDtsFieldDefaultValues";

        private readonly VNProject _project;
        private List<DataRow> _defaults;

        public DefaultValuesGenerator(VNProject project)
        {
            _project = project;
        }

        private List<DataRow> Defaults => _defaults ?? (_defaults = _project.DataStore(VNDataStore.DataStoreType.Records)
            .ExecuteQuery("SELECT [nFieldID], [nType], [tValue] FROM [" + TBL_DEFAULT_VALUES + "]").Tables[0].Rows.Cast<DataRow>().ToList());

        /// <summary>
        /// Whether the field has a default value of that kind (of any kind with Type.Any).
        /// </summary>
        public bool FieldHasDefinedDefVal(DeclaredDtsField field, DtsFieldDefaultValue.Type type)
        {
            return Defaults.Any(row => VNDataRow.GetL(row, "nFieldID") == field.ID && (type == DtsFieldDefaultValue.Type.Any || VNDataRow.GetL(row, "nType") == (int)type));
        }

        /// <summary>
        /// Adds to the values of a new record the default values of the fields they lack.
        /// </summary>
        public void AddDefaultValues(FieldValueCollection values)
        {
            foreach (DataRow row in Defaults.Where(r => VNDataRow.GetL(r, "nType") == (int)DtsFieldDefaultValue.Type.Fixed))
            {
                int fieldID = VNDataRow.GetL(row, "nFieldID");
                if (values.Get(fieldID) == null)
                {
                    values.Add(fieldID, VNDataRow.Get(row, "tValue"), "Default value");
                }
            }
        }
    }
}
