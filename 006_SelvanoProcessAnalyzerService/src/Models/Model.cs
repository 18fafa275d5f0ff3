/*
 * Wraps a model record in a string-keyed dictionary, so it serializes as a flat JSON object, while
 * typed properties read and write fixed camelCase keys. Two constructors fill those keys, one from
 * a database entity and one from a core model. ToDbModel copies back only the id, project id,
 * name, description and configuration. The dates, user ids and counts therefore travel outward
 * only and have no setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class Model : Dictionary<string, object>
    {
        /// <summary>
        /// Getters index the dictionary directly, so a key that was never set throws
        /// KeyNotFoundException. A key set to null gives 0 from Convert.ToInt64 or an empty string
        /// from Convert.ToString.
        /// </summary>
        public Int64 Id { get => Convert.ToInt64(this["id"]); set { this["id"] = value; } }
        public Int64 ProjectId { get => Convert.ToInt64(this["projectId"]); set { this["projectId"] = value; } }
        public string Name { get => Convert.ToString(this["name"], CultureInfo.InvariantCulture); set { this["name"] = value; } }
        public string Description { get => Convert.ToString(this["description"], CultureInfo.InvariantCulture); set { this["description"] = value; } }
        /// <summary>
        /// Each read parses the stored text into a new JObject, so edits made to the returned
        /// object are not kept. A null value parses as an empty object. The setter stores the
        /// JObject itself, which the next read turns back into JSON text through Convert.ToString.
        /// </summary>
        public JObject Configuration { get => JObject.Parse(Convert.ToString(this["configuration"] ?? "{}", CultureInfo.InvariantCulture)); set { this["configuration"] = value; } }
        public DateTime CreatedDate { get => Convert.ToDateTime(this["createdDate"], CultureInfo.InvariantCulture); }
        public Int64 CreatorId { get => Convert.ToInt64(this["creatorId"]); }
        public DateTime LastModifiedDate { get => Convert.ToDateTime(this["lastModifiedDate"], CultureInfo.InvariantCulture); }
        public Int64 LastModifierId { get => Convert.ToInt64(this["lastModifierId"]); }
        /// <summary>
        /// Counts may be null in the source, so a null value yields null instead of the 0 that
        /// Convert.ToInt64 would return.
        /// </summary>
        public long? NEvents { get => this["nEvents"] != null ? Convert.ToInt64(this["nEvents"]) : null; }
        public long? NCases { get => this["nCases"] != null ? Convert.ToInt64(this["nCases"]) : null; }
        public long? NEventTypes { get => this["nEventTypes"] != null ? Convert.ToInt64(this["nEventTypes"]) : null; }
        public long? NEventAttributes { get => this["nEventAttributes"] != null ? Convert.ToInt64(this["nEventAttributes"]) : null; }
        public long? NCaseAttributes { get => this["nCaseAttributes"] != null ? Convert.ToInt64(this["nCaseAttributes"]) : null; }


        public Model() { }
        public Model(DbModel dbModel) {
            // A blank or whitespace configuration is replaced by a default that declares DataTable
            // as the data source type for both cases and events. For such rows, Configuration then
            // parses to an object with a DataSource section.
            string configurationString = string.IsNullOrWhiteSpace(dbModel.Configuration) ? @"{
  ""DataSource"": {
    ""Cases"": {
      ""DataSourceType"": ""DataTable""
    },
    ""Events"": {
      ""DataSourceType"": ""DataTable""
    }
  }
}" : dbModel.Configuration;

            this["id"] = dbModel.Id;
            this["projectId"] = dbModel.ProjectId;
            this["name"] = dbModel.Name;
            this["description"] = dbModel.Description;
            this["createdDate"] = dbModel.CreatedDate;
            this["creatorId"] = dbModel.CreatorId;
            this["lastModifiedDate"] = dbModel.LastModifiedDate;
            this["lastModifierId"] = dbModel.LastModifierId;
            this["nEvents"] = dbModel.NEvents;
            this["nCases"] = dbModel.NCases;
            this["nEventTypes"] = dbModel.NEventTypes;
            this["nEventAttributes"] = dbModel.NEventAttributes;
            this["nCaseAttributes"] = dbModel.NCaseAttributes;
            this["configuration"] = configurationString;
        }

        /// <summary>
        /// Unlike the DbModel constructor, this one copies the configuration as given with no
        /// default. It also takes lastModifierId from the user of the last import.
        /// </summary>
        public Model(Common.CoreObject.Model model) {
            this["id"] = model.Id;
            this["projectId"] = model.ProjectId;
            this["name"] = model.Name;
            this["description"] = model.Description;
            this["configuration"] = model.ConfigurationJson;
            this["createdDate"] = model.CreatedDate;
            this["creatorId"] = model.CreatedByUserId;
            this["lastModifiedDate"] = model.LastModifiedDate;
            this["lastModifierId"] = model.LastImportByUserId;
            this["nEvents"] = model.NEvents;
            this["nCases"] = model.NCases;
            this["nEventTypes"] = model.NEventTypes;
            this["nEventAttributes"] = model.NEventAttributes;
            this["nCaseAttributes"] = model.NCaseAttributes;
        }

        /// <summary>
        /// Description is read with GetValueOrDefault, so a missing key becomes an empty string.
        /// The id, projectId, name and configuration keys must be present or the indexer throws.
        /// Configuration is stored as its text, or null when the value is null.
        /// </summary>
        public DbModel ToDbModel() {
            return new DbModel {
                Id = Convert.ToInt64(this["id"], CultureInfo.InvariantCulture),
                ProjectId = Convert.ToInt64(this["projectId"], CultureInfo.InvariantCulture),
                Name = Convert.ToString(this["name"], CultureInfo.InvariantCulture),
                Description = Convert.ToString(this.GetValueOrDefault("description"), CultureInfo.InvariantCulture),
                Configuration = this["configuration"]?.ToString()
            };
        }
    }
}
