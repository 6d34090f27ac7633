/*
 * Pairs a field name and data type with a value kept in the inherited Value, all set by the
 * constructor.
 */
namespace CyneZo
{
    public class FieldValueMapping : ValueBase
    {
        public string FieldName { get; set; }
        public DataType DataType { get; set; }

        public FieldValueMapping(string fieldName, object value, DataType dataType)
        {
            FieldName = fieldName;
            Value = value;
            DataType = dataType;
        }
    }
}
