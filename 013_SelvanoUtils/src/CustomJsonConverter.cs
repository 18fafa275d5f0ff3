/*
 * Reads a JSON value into plain .NET values. The whole token is loaded first, then ToPlainValue
 * recurses through objects and arrays so nested data keeps its shape. Writing is refused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// Reads JSON into plain .NET values: objects become Dictionary&lt;string, object&gt;, arrays
    /// object[], and numbers, strings, booleans and dates their own values (integers as long).
    /// </summary>
    public class CustomJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(object) || objectType == typeof(object[]);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JToken.Load reads the complete current value, so the reader ends up past it.
            return ToPlainValue(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static object ToPlainValue(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    return obj.Properties().ToDictionary(property => property.Name, property => ToPlainValue(property.Value));
                case JArray array:
                    return array.Select(ToPlainValue).ToArray();
                case JValue value:
                    // Integer tokens go through Convert.ToInt64, so 5 comes back as a long
                    // whatever integral type the reader produced; strings, floats, booleans, dates
                    // and JSON null come back as stored.
                    return value.Type == JTokenType.Integer ? Convert.ToInt64(value.Value) : value.Value;
                default:
                    return token.ToString();
            }
        }
    }
}
