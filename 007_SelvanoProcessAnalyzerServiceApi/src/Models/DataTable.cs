/*
 * An API model of a data table that stores its values in a dictionary with camelCase keys.
 * Serializers see plain key/value pairs, while server code uses typed properties that read and
 * convert those entries. The IntegrationTable constructor fills every key, turning zero importer
 * ids, column counts and row counts into null. It stores the log only on request. Getters index
 * the dictionary directly, so a missing key throws; GetSafeStringValue returns null instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Integration = Selvano.ProcessAnalyzer.Common.Integration;

namespace Selvano.ProcessAnalyzer.Service.Api.Models
{
    public class DataTable : Dictionary<string, object>
    {
        public long Id
        {
            // Convert.ToInt64 accepts boxed numbers or numeric strings, and turns a null entry
            // into 0.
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
            // The stored value is parsed again on every get, so edits to the returned JObject are
            // not written back. A null entry gives null.
            get { return this["configuration"] != null ? JObject.Parse(Convert.ToString(this["configuration"], CultureInfo.InvariantCulture)) : null; }
            set { this["configuration"] = value; }
        }

        public DateTime CreatedDate
        {
            // Read-only properties like this one are filled only by the constructor or by direct
            // dictionary writes.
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

        public DateTime? LastImportedDate
        {
            // A null entry stays null here, rather than becoming DateTime.MinValue as the
            // non-nullable date getters would give.
            get {return this["lastImportedDate"] != null ? Convert.ToDateTime(this["lastImportedDate"], CultureInfo.InvariantCulture) : (DateTime?) null; }
        }

        public long? LastImporterId
        {
            get {return this["lastImporterId"] != null ? Convert.ToInt64(this["lastImporterId"]) : (long?) null; }
        }

        public long? NColumns
        {
            get {return this["nColumns"] != null ? Convert.ToInt64(this["nColumns"]) : (long?) null; }
            set { this["nColumns"] = value; }
        }

        public long? NRows
        {
            get {return this["nRows"] != null ? Convert.ToInt64(this["nRows"]) : (long?) null; }
            set { this["nRows"] = value; }
        }

        public string Log
        {
            get { return Convert.ToString(this["log"], CultureInfo.InvariantCulture); }
        }

        public DataTable()
        {
        }

        public DataTable(Integration.IntegrationTable integrationTable, bool includeLog = false)
        {
            this["id"] = integrationTable.Id;
            this["projectId"] = integrationTable.ProjectId;
            this["name"] = integrationTable.Name;
            this["description"] = integrationTable.Description;
            this["configuration"] = integrationTable.Configuration;
            this["createdDate"] = integrationTable.CreatedDate;
            this["creatorId"] = integrationTable.CreatedByUserId;
            this["lastModifiedDate"] = integrationTable.LastModifiedDate;
            this["lastModifierId"] = integrationTable.LastModifiedByUserId;
            this["lastImportedDate"] = integrationTable.LastImportDate;
            // An importer id of 0 is stored as null, so LastImporterId reads null. For example, 0
            // becomes null and 7 stays 7.
            this["lastImporterId"] = integrationTable.LastImportByUserId == 0 ? (int?) null : integrationTable.LastImportByUserId;
            // Zero column and row counts are stored as null, so NColumns and NRows read null for
            // them.
            this["nColumns"] = integrationTable.Columns == 0 ? (long?) null : integrationTable.Columns;
            this["nRows"] = integrationTable.Rows == 0 ? (long?) null : integrationTable.Rows;
            // Without includeLog, the log is an empty string, not null.
            this["log"] = includeLog ? integrationTable.Log : string.Empty;
        }

        public string GetSafeStringValue(string key)
        {
            // Checks the key first, so a missing entry gives null instead of a
            // KeyNotFoundException.
            return ContainsKey(key) ? Convert.ToString(this[key], CultureInfo.InvariantCulture) : null;
        }
    }
}
