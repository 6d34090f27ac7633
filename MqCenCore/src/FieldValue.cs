using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The value of one field (ID) of a record.
    /// </summary>
    public class FieldValue : ValueBase
    {
        public int ID { get; set; }
        public string GlobalID { get; set; }
        public string Notes { get; set; }
    }
}
