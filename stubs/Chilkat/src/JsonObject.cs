// Stand-in for Chilkat's JsonObject, which can't be had (see Licence.cs): a JSON object over Newtonsoft.Json,
// read by member name or by a dotted path such as "a.b" or "list[0].name".
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class JsonObject
    {
        private JObject _json = new JObject();

        /// <summary>Replaces the object with the JSON text; false, keeping the object, when it is not a JSON object.</summary>
        public bool Load(string json)
        {
            try
            {
                _json = JObject.Parse(json ?? "");
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        public bool HasMember(string jsonPath) => Find(jsonPath) != null;

        /// <summary>The member's value as text (an object or array as its JSON), null when there is none.</summary>
        public string StringOf(string jsonPath)
        {
            JToken token = Find(jsonPath);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            if (token is JValue value)
                return System.Convert.ToString(value.Value, CultureInfo.InvariantCulture);
            return token.ToString(Formatting.None);
        }

        private JToken Find(string jsonPath)
        {
            try
            {
                return _json.SelectToken(jsonPath ?? "");
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
