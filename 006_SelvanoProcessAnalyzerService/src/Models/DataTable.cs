/*
 * Exposes a data table as a string-keyed dictionary whose camelCase keys hold the values, with
 * typed properties that read and write those keys. The converting constructor copies fields from
 * the integration data table and stores zero importer ids and column counts as null. Getters
 * convert the stored objects with Convert, so any value that converts is accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selvano.ProcessAnalyzer.Common.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Service.Models
{
    public class DataTable : Dictionary<string, object>
    {
        /// <summary>
        /// Leaves the dictionary empty: typed getters such as Id throw KeyNotFoundException until
        /// their keys are set, while GetSafeStringValue returns null.
        /// </summary>
        public DataTable() { }

        public DataTable(Common.Integration.DataTable dataTable, bool includeLog = false)
        {
            Id = dataTable.Id;
            ProjectId = dataTable.ProjectId;
            Name = dataTable.Name;
            Description = dataTable.Description;
            this["configuration"] = dataTable.Configuration;
            this["createdDate"] = dataTable.CreatedDate;
            this["creatorId"] = dataTable.CreatedByUserId;
            this["lastModifiedDate"] = dataTable.LastModifiedDate;
            this["lastModifierId"] = dataTable.LastModifiedByUserId;
            this["lastImportedDate"] = dataTable.LastImportDate;
            // A zero importer id is stored as null, so LastImporterId returns null; for example 0
            // becomes null while 7 stays 7.
            this["lastImporterId"] = dataTable.LastImportByUserId != 0 ? dataTable.LastImportByUserId : null;
            // The same rule applies to the column count: 0 columns is stored as null.
            NColumns = dataTable.Columns != 0 ? dataTable.Columns : null;
            this["nRows"] = dataTable.NumRows;
            // Without includeLog the key still exists but holds an empty string, so Log returns an
            // empty string, not null.
            this["log"] = includeLog ? dataTable.Log : string.Empty;
        }

        public long Id
        {
            get => Convert.ToInt64(this["id"]);
            set => this["id"] = value;
        }

        public long ProjectId
        {
            get => Convert.ToInt64(this["projectId"]);
            set => this["projectId"] = value;
        }

        public string Name
        {
            get => Convert.ToString(this["name"], CultureInfo.InvariantCulture);
            set => this["name"] = value;
        }

        public string Description
        {
            get => Convert.ToString(this["description"], CultureInfo.InvariantCulture);
            set => this["description"] = value;
        }

        public JObject Configuration
        {
            // Each read parses the stored value's text into a new JObject, so edits to the
            // returned object are kept only if assigned back through the setter.
            get => this["configuration"] != null ? JObject.Parse(Convert.ToString(this["configuration"], CultureInfo.InvariantCulture)) : null;
            set => this["configuration"] = value;
        }

        public DateTime CreatedDate => Convert.ToDateTime(this["createdDate"], CultureInfo.InvariantCulture);

        public long CreatorId => Convert.ToInt64(this["creatorId"]);

        public DateTime LastModifiedDate => Convert.ToDateTime(this["lastModifiedDate"], CultureInfo.InvariantCulture);

        public long LastModifierId => Convert.ToInt64(this["lastModifierId"]);

        public DateTime? LastImportedDate
        {
            // A stored null yields null here, where Convert would give DateTime.MinValue or 0.
            get { return this["lastImportedDate"] != null ? Convert.ToDateTime(this["lastImportedDate"], CultureInfo.InvariantCulture) : (DateTime?)null; }
        }

        public long? LastImporterId
        {
            get { return this["lastImporterId"] != null ? Convert.ToInt64(this["lastImporterId"]) : (long?)null; }
        }

        public long? NColumns
        {
            get { return this["nColumns"] != null ? Convert.ToInt64(this["nColumns"]) : (long?)null; }
            set => this["nColumns"] = value;
        }

        public long? NRows
        {
            get { return this["nRows"] != null ? Convert.ToInt64(this["nRows"]) : (long?)null; }
            set => this["nRows"] = value;
        }

        public string Log => Convert.ToString(this["log"], CultureInfo.InvariantCulture);

        /// <summary>
        /// Unlike the indexer-based properties, a missing key gives null instead of an exception.
        /// </summary>
        public string GetSafeStringValue(string key) => !ContainsKey(key) ? null : Convert.ToString(this[key], CultureInfo.InvariantCulture);
    }
}
