using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace MqCenCore
{
    /// <summary>
    /// Converts the rows an import makes from its source into the values the rule's fields take
    /// (see ImportToDataTableConverter and UserImportRule).
    /// </summary>
    public interface IImportRecordConverter
    {
        /// <summary>
        /// Whether the properties of the source's properties become columns too (a.b).
        /// </summary>
        bool ConvertPropertiesInLowerLevels { get; }

        /// <summary>
        /// Mappings the converter needs besides the rule's.
        /// </summary>
        List<MappedField> RequiredMappedFields { get; }

        ImportRule ImportRule { get; set; }

        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField);

        /// <summary>
        /// Puts the property's value into the row itself; false leaves it to the plain conversion.
        /// </summary>
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);

        /// <summary>
        /// Whether the source object becomes a row.
        /// </summary>
        bool ValidateAddDataRow<T>(T sourceObject);
    }
}
