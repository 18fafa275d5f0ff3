/*
 * Marker values for calculation results that carry no data, each a single shared instance with a
 * fixed string form. The attribute on the base class attaches a Json.Net converter that writes
 * every such value as JSON undefined and refuses to read one back.
 */
using Newtonsoft.Json;
using System;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Tell Json.Net to use our own converter for undefined since that declares no properties.
    /// </summary>
    public class JsonConverterForUndefinedValue : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteUndefined();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException("Reading singleton results from JSON is not supported.");
        }

        public override bool CanConvert(Type objectType)
        {
            // Only strict subclasses match; the abstract base type is not a subclass of itself.
            return objectType.IsSubclassOf(typeof(BasicSingletonResult));
        }
    }

    [JsonConverter(typeof(JsonConverterForUndefinedValue))]
    public abstract class BasicSingletonResult : IComparable
    {
        public int CompareTo(object obj)
        {
            if (obj == this) return 0;
            if (obj == null) return 1;
            // Different objects are ordered by their hash codes, and a tie gives 1.
            if (this.GetHashCode() >= obj.GetHashCode())
            {
                return 1;
            }
            return -1;

        }
    }

    public class EmptyResult: BasicSingletonResult
    {
        private EmptyResult() { }
        public override string ToString() => "EMPTY";
        /// <summary>
        /// With the constructor private, this field holds the one instance the class creates, so
        /// results can be recognised by reference.
        /// </summary>
        public static object Instance = new EmptyResult();
    }

    public class RemoveLeafResult :BasicSingletonResult
    {
        private RemoveLeafResult() { }
        public override string ToString() => "REMOVE_LEAF";

        public static object Instance = new RemoveLeafResult();

    }
}
