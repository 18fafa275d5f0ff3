/*
 * Represents a diagram stored as a model attribute and moves it between the database row, an XML
 * element and a plain data object. Content is kept as parsed JSON: it is serialized into a CDATA
 * section on export, read back as a string-keyed dictionary on import, and round-tripped through
 * JSON for copies.
 */
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System.Xml;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{

    public class Diagram
    {
        public long Id { get; set; }

        public long ModelId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public object Content { get; set; }

        public DateTime CreatedDate { get; set; }

        public int CreatedByUserId { get; set; }

        public DateTime LastModifiedDate { get; set; }

        public int LastModifiedByUserId { get; set; }

        /**
         * Create a Diagram object from modelAttribute the given DbModelAttribute.
         */
        public static Diagram CreateFromDatabase(DbModelAttribute modelAttribute)
        {
            // A null attribute gives null rather than an exception.
            if (modelAttribute == null) return null;
            return new Diagram()
            {
                Id = modelAttribute.Id,
                ModelId = modelAttribute.ModelId,
                Name = modelAttribute.Name,
                Description = modelAttribute.Description,
                Content = JsonConvert.DeserializeObject<object>(modelAttribute.Content, new CustomJsonConverter()),
                CreatedDate = modelAttribute.CreatedDate,
                CreatedByUserId = modelAttribute.CreatedByUserId,
                LastModifiedDate = modelAttribute.LastModifiedDate,
                LastModifiedByUserId = modelAttribute.LastModifiedByUserId
            };
        }

        /// <summary>
        /// Writes one diagram element with name and description attributes and the JSON content as
        /// CDATA; the caller owns the surrounding document and the writer.
        /// </summary>
        public void ExportToXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("diagram");
            xmlWriter.WriteAttributeString("name", this.Name);
            xmlWriter.WriteAttributeString("description", this.Description);
            xmlWriter.WriteCData(JsonConvert.SerializeObject(this.Content));
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on a diagram element. The name is required and the description may be
        /// absent; the element text must be non-blank JSON with an object at the top level.
        /// ReadElementContentAsString moves the reader past the element, and ModelId is not set, so
        /// it stays 0.
        /// </summary>
        public static DiagramData ReadFromXml(XmlReader xmlReader)
        {
            string name = xmlReader.GetAttribute("name") ?? throw new FormatException("Diagram must contain name attribute");
            string description = xmlReader.GetAttribute("description");
            string content = xmlReader.ReadElementContentAsString();
            if (string.IsNullOrWhiteSpace(content)) throw new FormatException("Diagram must contain content");
            var contentDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(content, new CustomJsonConverter());

            return new DiagramData()
            {
                Name = name,
                Description = description,
                Content = contentDic
            };
        }

        /// <summary>
        /// Copies every field; Content is rebuilt by DeepClone instead of being shared with this
        /// diagram.
        /// </summary>
        public Diagram MakeCopy()
        {
            return new Diagram()
            {
                Id = this.Id,
                ModelId = this.ModelId,
                Name = this.Name,
                Description = this.Description,
                Content = DeepClone(this.Content),
                CreatedDate = this.CreatedDate,
                CreatedByUserId = this.CreatedByUserId,
                LastModifiedDate = this.LastModifiedDate,
                LastModifiedByUserId = this.LastModifiedByUserId
            };
        }

        /// <summary>
        /// Serializes and parses back, so the clone keeps only what survives JSON serialization.
        /// </summary>
        private static object DeepClone(object obj)
        {
            string jsonString = JsonConvert.SerializeObject(obj);

            // Deserialize it back into a new object
            return JsonConvert.DeserializeObject<dynamic>(jsonString, new CustomJsonConverter());
        }


    }

    /// <summary>
    /// Diagram fields as read from XML, without ids or audit data.
    /// </summary>
    public class DiagramData
    {
        public long ModelId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Dictionary<string, object> Content { get; set; }
    }
}
