/*
 * A write-only converter that reduces any ICalcObject to its calcId, and a contract resolver that
 * fixes the order in which properties are serialized.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Selvano.Utils
{
    public class CalcObjectJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var calcObject = (ICalcObject)value;
            writer.WriteStartObject();
            writer.WritePropertyName("calcId");
            // A null object still yields {"calcId": null} rather than JSON null.
            writer.WriteValue(calcObject?.CalcId);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
           JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(ICalcObject).IsAssignableFrom(objectType);
        }
    }

    public class JsonSerializationOrderedContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            // Explicit Order values sort first, ascending; properties without one share
            // int.MaxValue and fall after them, with ties broken by name, so (b, 1), (a, none),
            // (a, 1) come out as a, b, then the unordered a.
            return base.CreateProperties(type, memberSerialization)
                .OrderBy(p => p.Order ?? int.MaxValue)
                .ThenBy(p => p.PropertyName)
                .ToList();
        }
    }
}
