/*
 * Holds a system settings request as a dictionary that maps setting names to values. The
 * dictionary is read from JSON by a custom converter that accepts only a JSON object or null and
 * rejects repeated names. Serializing through the converter is not supported, so writing falls
 * back to the serializer's default handling.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    [JsonConverter(typeof(SystemSettingsRequestConverter))]
    public sealed class SystemSettingsRequest : Dictionary<string, object>
    {
        /// <summary>
        /// Keys compare ordinally and case-sensitively, while the converter checks for duplicates
        /// ignoring case.
        /// </summary>
        public SystemSettingsRequest() : base(StringComparer.Ordinal)
        {
        }
    }

    internal sealed class SystemSettingsRequestConverter : JsonConverter<SystemSettingsRequest>
    {
        public override SystemSettingsRequest ReadJson(JsonReader reader, Type objectType, SystemSettingsRequest existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            if (reader.TokenType != JsonToken.StartObject)
            {
                throw new JsonSerializationException("System settings request must be a JSON object.");
            }

            var result = new SystemSettingsRequest();
            // Because this set ignores case, "Timeout" and "timeout" in one request are rejected
            // as a duplicate, even though the ordinal dictionary could hold both.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                {
                    return result;
                }

                if (reader.TokenType != JsonToken.PropertyName)
                {
                    throw new JsonSerializationException("Expected a system setting name.");
                }

                var name = (string)reader.Value;
                if (!names.Add(name))
                {
                    throw new JsonSerializationException($"System setting specified more than once: {name}.");
                }

                // Advances to the value token. Deserialize then consumes the whole value and
                // leaves the reader on its last token, so the next Read lands on the next name or
                // on the closing brace.
                if (!reader.Read())
                {
                    throw new JsonSerializationException("Unexpected end of system settings request.");
                }

                // Scalars arrive as primitive values, while nested objects and arrays arrive as
                // JObject and JArray.
                result.Add(name, serializer.Deserialize<object>(reader));
            }

            // Reached when the input ends before the closing brace.
            throw new JsonSerializationException("Unexpected end of system settings request.");
        }

        public override void WriteJson(JsonWriter writer, SystemSettingsRequest value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returning false makes the serializer skip WriteJson and use its default writing.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }
    }
}
