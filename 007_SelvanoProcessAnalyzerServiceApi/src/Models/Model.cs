/*
 * A dictionary-based API model of a process model, with typed properties over camelCase keys. It
 * is built either from a stored DbModel entity or from a core Model object. It converts back to a
 * DbModel that carries only id, project, name, description and configuration, the fields that
 * DbModel.MergeChangesFrom copies. The count properties read as null when their entry is null.
 * Getters index directly, so a missing key throws.
 */
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Service.Api.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class Model : Dictionary<string, object>
    {
        public long Id
        {
            get { return Convert.ToInt64(this["id"]); }
            set { this["id"] = value; }
        }

        public long ProjectId
        {
            get { return Convert.ToInt64(this["projectId"]); }
            set { this["projectId"] = value; }
        }

        public string Name
        {
            get { return Convert.ToString(this["name"], CultureInfo.InvariantCulture); }
            set { this["name"] = value; }
        }

        public string Description
        {
            get { return Convert.ToString(this["description"], CultureInfo.InvariantCulture); }
            set { this["description"] = value; }
        }

        public JObject Configuration
        {
            // A null configuration reads as an empty object rather than null, unlike DataTable.
            // The text is parsed again on every get.
            get { return JObject.Parse(Convert.ToString(this["configuration"] ?? "{}", CultureInfo.InvariantCulture)); }
            set { this["configuration"] = value; }
        }

        public DateTime CreatedDate
        {
            get { return Convert.ToDateTime(this["createdDate"], CultureInfo.InvariantCulture); }
        }

        public long CreatorId
        {
            get { return Convert.ToInt64(this["creatorId"]); }
        }

        public DateTime LastModifiedDate
        {
            get { return Convert.ToDateTime(this["lastModifiedDate"], CultureInfo.InvariantCulture); }
        }

        public long LastModifierId
        {
            get { return Convert.ToInt64(this["lastModifierId"]); }
        }

        public long? NFilters
        {
            // The nFilters entry comes from DbModel.NFilters (column MOD_NUM_VIEWS) or from the
            // size of the core model's Views.
            get { return this["nFilters"] != null ? Convert.ToInt64(this["nFilters"]) : (long?) null; }
        }

        public long? NAnalyzes
        {
            get { return this["nAnalyzes"] != null ? Convert.ToInt64(this["nAnalyzes"]) : (long?)null; }
        }

        public long? NEvents
        {
            get { return this["nEvents"] != null ? Convert.ToInt64(this["nEvents"]) : (long?)null; }
        }

        public long? NCases
        {
            get { return this["nCases"] != null ? Convert.ToInt64(this["nCases"]) : (long?)null; }
        }

        public long? NEventTypes
        {
            get { return this["nEventTypes"] != null ? Convert.ToInt64(this["nEventTypes"]) : (long?)null; }
        }

        public long? NEventAttributes
        {
            get { return this["nEventAttributes"] != null ? Convert.ToInt64(this["nEventAttributes"]) : (long?)null; }
        }

        public long? NCaseAttributes
        {
            get { return this["nCaseAttributes"] != null ? Convert.ToInt64(this["nCaseAttributes"]) : (long?)null; }
        }

        public Model()
        {
        }

        /// <summary>
        /// Copies every column, including the audit fields and counters. Null counters stay null.
        /// </summary>
        public Model(DbModel dbModel)
        {
            this["id"] = dbModel.Id;
            this["projectId"] = dbModel.ProjectId;
            this["name"] = dbModel.Name;
            this["description"] = dbModel.Description;
            this["configuration"] = dbModel.Configuration;
            this["createdDate"] = dbModel.CreatedDate;
            this["creatorId"] = dbModel.CreatorId;
            this["lastModifiedDate"] = dbModel.LastModifiedDate;
            this["lastModifierId"] = dbModel.LastModifierId;
            this["nFilters"] = dbModel.NFilters;
            this["nAnalyzes"] = dbModel.NAnalyzes;
            this["nEvents"] = dbModel.NEvents;
            this["nCases"] = dbModel.NCases;
            this["nEventTypes"] = dbModel.NEventTypes;
            this["nEventAttributes"] = dbModel.NEventAttributes;
            this["nCaseAttributes"] = dbModel.NCaseAttributes;
        }

        public Model(Common.CoreObject.Model model)
        {
            this["id"] = model.Id;
            this["projectId"] = model.ProjectId;
            this["name"] = model.Name;
            this["description"] = model.Description;
            // The configuration is taken from the core model's JSON text.
            this["configuration"] = model.ConfigurationJson;
            this["createdDate"] = model.CreatedDate;
            this["creatorId"] = model.CreatedByUserId;
            this["lastModifiedDate"] = model.LastModifiedDate;
            this["lastModifierId"] = model.LastImportByUserId;
            // A null Views collection counts as 0, so this constructor never leaves nFilters null.
            this["nFilters"] = model.Views?.Count ?? 0;
            this["nAnalyzes"] = model.NAnalyses;
            this["nEvents"] = model.NEvents;
            this["nCases"] = model.NCases;
            this["nEventTypes"] = model.NEventTypes;
            this["nEventAttributes"] = model.NEventAttributes;
            this["nCaseAttributes"] = model.NCaseAttributes;
        }

        public DbModel ToDbModel()
        {
            // Dates, creator ids and counters keep their defaults. A null "id" entry converts to
            // 0, so the result reports ExistsInDatabase as false. A JObject configuration is
            // turned into JSON text, and null stays null.
            return new DbModel
            {
                Id = Convert.ToInt64(this["id"], CultureInfo.InvariantCulture),
                ProjectId = Convert.ToInt64(this["projectId"], CultureInfo.InvariantCulture),
                Name = Convert.ToString(this["name"], CultureInfo.InvariantCulture),
                Description = Convert.ToString(this["description"], CultureInfo.InvariantCulture),
                Configuration = this["configuration"]?.ToString()
            };
        }
    }
}
