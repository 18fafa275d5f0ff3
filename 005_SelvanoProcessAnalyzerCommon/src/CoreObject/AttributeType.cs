/*
 * Describes an event or case attribute of a model: its id, its name, an optional calculation
 * expression and where its values come from. It implements the calculation-object interface, so
 * attributes can be identified and ordered by a text id. The static factories build instances from
 * database rows, REST JSON or service objects, and each one picks the case or the event subclass.
 * The main constructor registers the name in the object cache when a cache is given. CreateCopy
 * binds an existing attribute to another event log and keeps every other value.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;
using System;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public abstract class AttributeType : Core.InMemory.Calc.ICalcObject
    {
        /// <summary>
        /// Backing field for EventLogInstance; only the copy constructor and the property setter
        /// assign it.
        /// </summary>
        private EventLog _el;

        [DataMember()]
        public long Id { get; private set; }
        [DataMember()]
        public long ModelId { get; private set; }
        [DataMember()]
        public ExtraAttributeType Type { get; private set; }
        [DataMember()]
        public string Name { get; private set; }

        public string CalculationExpression { get; set; }
        public AttributeValueOrigin ValueOrigin { get; set; }

        public bool ValueReplaced { get; set; }

        /// <summary>
        /// False only for attributes whose values come from extra data and have not been replaced;
        /// every other origin is exportable.
        /// </summary>
        public bool Exportable => ValueOrigin != AttributeValueOrigin.ExtraData || ValueReplaced;

        public int? AttributeDataIndex { get; set; }

        /// <summary>
        /// True for an event attribute named "Cost" in any letter case; a case attribute with that
        /// name gives false.
        /// </summary>
        internal bool IsEventCostAttribute => Type == ExtraAttributeType.Event && Name.Equals("Cost", StringComparison.InvariantCultureIgnoreCase);

        #region Constructors

        /// <summary>
        /// Copies every value of another attribute but binds the copy to the given event log;
        /// unlike the other constructor it does not register the name in the object cache.
        /// </summary>
        internal AttributeType(EventLog eventLog, AttributeType from)
        {
            ModelId = from.ModelId;
            Id = from.Id;
            Type = from.Type;
            Name = from.Name;
            EventLogInstance = eventLog;
            CalculationExpression = from.CalculationExpression;
            ValueOrigin = from.ValueOrigin;
            ValueReplaced = from.ValueReplaced;
            AttributeDataIndex = from.AttributeDataIndex;
        }

        protected AttributeType(
            ObjectCache objectCache,
            long modelId,
            long? id,
            ExtraAttributeType type,
            string name,
            int? attributeDataIndex,
            string calculationExpression,
            AttributeValueOrigin valueOrigin)
        {
            ModelId = modelId;
            // Without a given id, the id is a hash of the type text followed by the name, so the
            // same type and name always give the same id.
            Id = id ?? global::Selvano.Utils.HashGenerator.ComputeHashFromString(type.ToString() + name);
            Type = type;
            Name = name;
            // The JSON factory passes no cache, so those attributes are not registered.
            if (objectCache != null)
            {
                objectCache.AddObjectName(modelId, GetType(), Id, name);
            }
            CalculationExpression = calculationExpression;
            ValueOrigin = valueOrigin;
            AttributeDataIndex = attributeDataIndex;
        }

        /// <summary>
        /// Reads one row as model id, id, type as an integer, then name. Returns null when no row
        /// is left or the type is neither Event nor Case.
        /// </summary>
        public static AttributeType CreateFromDatabase(
            ObjectCache objectCache,
            SqlDataStackReader reader,
            long primaryModelId,
            ref int eventAttributeDataIndex,
            ref int caseAttributeDataIndex)
        {
            if (reader.Read())
            {
                var modelId = reader.GetInt64();
                var id = reader.GetInt64();
                var type = (ExtraAttributeType)reader.GetInt32();
                switch (type)
                {
                    // Event attributes keep the row's model id, while case attributes take the
                    // primary model id. Only the counter of the chosen kind advances. With both
                    // counters starting at 0, the first event attribute gets index 0 and the next
                    // gets 1, however many case rows come between them.
                    case ExtraAttributeType.Event: return new EventAttributeType(objectCache, modelId, id, reader.GetString(), eventAttributeDataIndex++);
                    case ExtraAttributeType.Case: return new CaseAttributeType(objectCache, primaryModelId, id, reader.GetString(), caseAttributeDataIndex++);
                }
            }
            return null;
        }

        /// <summary>
        /// From an attribute of the REST service's expression result (WebApiCore.GetAttributeTypes): id, type ("event" or "case"), name,
        /// valueOrigin and calculationExpression.
        /// </summary>
        public static AttributeType CreateFromJson(Newtonsoft.Json.Linq.JToken json, long modelId)
        {
            var id = (long?)json["id"];
            var name = (string)json["name"];
            var calculationExpression = (string)json["calculationExpression"];
            // A missing or unknown valueOrigin leaves the default value, since TryParse sets it on
            // failure.
            Enum.TryParse((string)json["valueOrigin"], true, out AttributeValueOrigin valueOrigin);
            // Only a type of "case", in any letter case, makes a case attribute; any other or
            // missing type gives an event attribute. Attributes from JSON get no data index.
            return string.Equals((string)json["type"], "case", StringComparison.OrdinalIgnoreCase)
                ? new CaseAttributeType(null, modelId, id, name, null, calculationExpression, valueOrigin)
                : new EventAttributeType(null, modelId, id, name, null, calculationExpression, valueOrigin);
        }

        public static AttributeType CreateFromServiceObject(Core.ICoreInterface core, Service.Client.ServiceReference.AttributeType other)
        {
            // Any service attribute that is not a case attribute becomes an event attribute; its
            // expression, value origin and data index keep their defaults.
            if (other is Service.Client.ServiceReference.CaseAttributeType)
            {
                return new CaseAttributeType(core.ObjectCache, other.ModelId, other.Id, other.Name);
            }
            else
            {
                return new EventAttributeType(core.ObjectCache, other.ModelId, other.Id, other.Name);
            }
        }
        #endregion

        public abstract AttributeType CreateCopy(EventLog eventLog);

        #region ICalcObject implementation

        /// <summary>
        /// For Id 42 and name Cost this gives "AttributeType:42.Cost"; CompareTo and ToString both
        /// use it.
        /// </summary>
        public string CalcId => $"AttributeType:{Id}.{Name}";

        public EventLog EventLogInstance { get => _el; set => _el = value; }


        public int CompareTo(object obj)
        {

            // Objects that are not calculation objects, null included, give -1, so this attribute
            // sorts before them.
            if (!(obj is Core.InMemory.Calc.ICalcObject cobj))
            {
                return -1;
            }

            // Compares the CalcId texts, so ids sort as text: Id 10 comes before Id 9 because '1'
            // precedes '9'.
            return string.Compare(CalcId, cobj?.CalcId, StringComparison.InvariantCulture);
        }
        #endregion

        public override string ToString() => CalcId ?? "";
    }

    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class CaseAttributeType : AttributeType
    {
        internal CaseAttributeType(EventLog eventLog, AttributeType from) : base(eventLog, from)
        {
        }
        internal CaseAttributeType(
            ObjectCache objectCache,
            long modelId,
            long? id,
            string name,
            int? attributeDataIndex = null,
            string calculationExpression = null,
            AttributeValueOrigin valueOrigin = default(AttributeValueOrigin))
           : base(
                 objectCache,
                 modelId,
                 id,
                 ExtraAttributeType.Case,
                 name,
                 attributeDataIndex,
                 calculationExpression,
                 valueOrigin)
        {
        }

        /// <summary>
        /// Keeps the case subclass in the copy.
        /// </summary>
        public override AttributeType CreateCopy(EventLog eventLog)
        {
            return new CaseAttributeType(eventLog, this);
        }
    }

    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class EventAttributeType : AttributeType
    {
        internal EventAttributeType(EventLog eventLog, AttributeType from) : base(eventLog, from)
        {
        }
        internal EventAttributeType(
            ObjectCache objectCache,
            long modelId,
            long? id,
            string name,
            int? attributeDataIndex = null,
            string calculationExpression = null,
            AttributeValueOrigin valueOrigin = default(AttributeValueOrigin))
            : base(
                  objectCache,
                  modelId,
                  id,
                  ExtraAttributeType.Event,
                  name,
                  attributeDataIndex,
                  calculationExpression,
                  valueOrigin)
        {
        }
        public override AttributeType CreateCopy(EventLog eventLog)
        {
            return new EventAttributeType(eventLog, this);
        }
    }
}
