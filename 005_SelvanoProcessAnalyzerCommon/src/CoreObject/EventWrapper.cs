/*
 * Wraps one event array as a calculation object. The constructor reads the index, case id, event
 * type id and timestamp from the first four slots and keeps the rest as attribute values.
 * Attribute lookups go through the owning EventLog, so EventLogInstance must be set before they
 * are called; the constructor leaves it null.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    [JsonConverter(typeof(CalcObjectJsonConverter))]
    public class EventWrapper : ICalcObject, IComparable
    {
        /// <summary>
        /// Identifies the event by model id and array index; while EventLogInstance is null, the
        /// model part is empty.
        /// </summary>
        public string CalcId => $"Event:{this.EventLogInstance?.ModelId}.{EventArrayIndex}";

        public int EventArrayIndex { get; }
        public long EventTypeId { get; }
        public long CaseId { get; }

        public DateTime TimeStamp { get; }

        public EventLog EventLogInstance { get; internal set; }

        public object?[] AttributeValues { get; }

        /// <summary>
        /// Expects at least four entries with the exact boxed types int, long, long and DateTime,
        /// since other types make the casts throw. An array of exactly four entries gets the shared
        /// empty array for attributes.
        /// </summary>
        public EventWrapper(object[] eventData)
        {
            EventArrayIndex = (int)eventData[0];
            CaseId = (long)eventData[1];
            EventTypeId = (long)eventData[2];
            TimeStamp = (DateTime)eventData[3];
            var attributeCount = eventData.Length - 4;
            if (attributeCount == 0)
            {
                AttributeValues = Array.Empty<object>();
            }
            else
            {
                AttributeValues = new object[attributeCount];
                for (var i = 0; i < attributeCount; i++)
                {
                    // Attribute i sits at slot i + 4, so an array of six entries gives two
                    // attributes.
                    AttributeValues[i] = eventData[i + 4];
                }
            }

            EventLogInstance = null;
        }


        /// <summary>
        /// Orders by CalcId text with invariant culture, so index 10 sorts before 9. Anything that
        /// is not an ICalcObject, null included, makes this event compare as smaller.
        /// </summary>
        public int CompareTo(object obj)
        {
            var objAsCalcObj = obj as ICalcObject;
            if (objAsCalcObj == null)
            {
                return - 1;
            }
            return string.Compare(this.CalcId, objAsCalcObj.CalcId, StringComparison.InvariantCulture);
        }

        public override string ToString()
        {
            return $"{CalcId} {CaseId} {EventTypeId} {TimeStamp:s}";
        }

        /// <summary>
        /// attributeExists is false only when the event log has no array index for the type; null
        /// with attributeExists true means the attribute is known but holds no value.
        /// </summary>
        public object? GetEventAttributeValue(long attributeTypeId, out bool attributeExists)
        {
            var attributeIndex = EventLogInstance.GetArrayIndexOfEventAttribute(attributeTypeId);
            attributeExists = attributeIndex != null;
            if (attributeIndex == null)
            {
                return null;
            }

            return AttributeValues[attributeIndex.Value];
        }

        /**
         * Returns the attribute value of the given attribute type name. Uses EventLog to translate the name to an array index
         */
        public object? GetEventAttributeValue(string attributeTypeName, out bool attributeExists)
        {
            var attributeIndex = EventLogInstance.GetArrayIndexOfEventAttribute(attributeTypeName);
            attributeExists = attributeIndex != null;
            if (attributeIndex == null)
            {
                return null;
            }

            return AttributeValues[attributeIndex.Value];
        }
    }
}
