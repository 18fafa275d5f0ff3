/*
 * Represents a workspace element as a dictionary that mixes fixed keys with free-form properties
 * from the database entity. The constructor spreads the stored properties into the dictionary
 * first and then sets the fixed keys. ToDbElement reverses this: it moves the fixed keys into
 * entity fields and serializes every key that is left as the properties text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class UiElement : Dictionary<string, object>
    {
        public Int64 Id { get => Convert.ToInt64(this["id"]); }
        public Int64 ProjectId {  get => Convert.ToInt64(this["projectId"]); }

        public string Name { get => Convert.ToString(this["name"], CultureInfo.InvariantCulture); set { this["name"] = value; } }
        public string Description { get => Convert.ToString(this["description"], CultureInfo.InvariantCulture); set { this["description"] = value; } }
        public string Identifier { get => Convert.ToString(this["identifier"], CultureInfo.InvariantCulture); set { this["identifier"] = value; } }
        /// <summary>
        /// Reading parses typeName case-sensitively and throws on unknown text. The setter writes
        /// the value's name, or an empty string when the value is null.
        /// </summary>
        public WorkspaceElementType? Type { get => (WorkspaceElementType)Enum.Parse(typeof(WorkspaceElementType), Convert.ToString(this["typeName"], CultureInfo.InvariantCulture) ?? "<unknown>"); set { this["typeName"] = value.ToString(); } }
        public DateTime CreatedDate { get => Convert.ToDateTime(this["createdAt"], CultureInfo.InvariantCulture); }
        public DateTime LastModifiedDate { get => Convert.ToDateTime(this["updatedAt"], CultureInfo.InvariantCulture); }
        /// <summary>
        /// This property is write-only and stores the list under the permissions key.
        /// </summary>
        public IList<string> Permissions { set { this["permissions"] = value; } }
        public string ProjectPath { get => Convert.ToString(this["projectPath"], CultureInfo.InvariantCulture); set { this["projectPath"] = value; } }

        public UiElement() { }

        public UiElement(DbDashboard dbElement)
        {
            var properties = dbElement.Properties;
            if (properties is not null)
            {
                // Stored properties are added first, so the fixed keys set below overwrite any
                // property with the same name.
                foreach (var pair in properties)
                    Add(pair.Key, pair.Value);
            }
            this["id"] = dbElement.Id;
            this["name"] = dbElement.Name;
            this["description"] = dbElement.Description;
            this["identifier"] = dbElement.Identifier;
            this["typeName"] = Convert.ToString(dbElement.Type);
            this["createdAt"] = dbElement.CreatedDate;
            this["updatedAt"] = dbElement.LastModifiedDate;
            // A null project id becomes 0.
            this["projectId"] = dbElement.ProjectId.GetValueOrDefault();
        }

        public DbDashboard ToDbElement() {
            var dbElement = new DbDashboard();
            // Takes a JSON snapshot of every key. Each key that maps to an entity field is then
            // removed from it so it is not stored twice.
            var properties = JObject.FromObject(this);

            dbElement.Id = Convert.ToInt64(this["id"], CultureInfo.InvariantCulture);
            properties.Remove("id");

            dbElement.Name = Convert.ToString(this["name"], CultureInfo.InvariantCulture);
            properties.Remove("name");

            if (TryGetValue("description", out var description))
            {
                dbElement.Description = Convert.ToString(description, CultureInfo.InvariantCulture);
                properties.Remove("description");
            }

            if (TryGetValue("identifier", out var identifier))
            {
                dbElement.Identifier = Convert.ToString(identifier, CultureInfo.InvariantCulture);
                properties.Remove("identifier");
            }

            // projectId is copied into its field but left in the properties text, as are
            // createdAt, updatedAt and any other extra keys.
            if (TryGetValue("projectId", out var projectId))
            {
                dbElement.ProjectId = Convert.ToInt64(projectId, CultureInfo.InvariantCulture);
            }

            var typeName = this["typeName"];
            // A null or empty typeName gives a null type. Otherwise parsing ignores case and
            // throws on an unknown name, and the indexer requires the key to exist.
            dbElement.Type = (WorkspaceElementType?)(string.IsNullOrEmpty(typeName?.ToString())
                ? null
                : Enum.Parse(typeof(WorkspaceElementType), typeName.ToString() ?? string.Empty, true));
            properties.Remove("typeName");

            // Whatever keys remain become the JSON properties text that the constructor spreads
            // back into the dictionary.
            dbElement.PropertiesString = properties.ToString();

            return dbElement;
        }
    }
}
