/*
 * Holds an untyped Value and reads it back as a string, int, bool, DateTime or decimal through
 * MqCenUtils conversions. Only ValueS is serialized to JSON, since every other member carries
 * JsonIgnore.
 */
using MqUtilsNET;
using System;
using System.Text.Json.Serialization;

namespace CyneZo
{

    public class ValueBase
    {
        [JsonIgnore]
        public object Value { get; set; }
        public string ValueS => MqCenUtils.IfNull(Value);

        [JsonIgnore]
        public int ValueL => MqCenUtils.IfNullL(Value);
        [JsonIgnore]
        public bool ValueB => MqCenUtils.IfNullBoolean(Value);
        [JsonIgnore]
        public DateTime ValueD => MqCenUtils.IfNullDate(Value);
        [JsonIgnore]
        public decimal ValueC => MqCenUtils.IfNullCurrency(Value);
    }
}
