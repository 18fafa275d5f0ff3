/*
 * Reads, creates, changes and deletes values in the PA_KEY_VALUE_STORE table, each keyed by item
 * type, project ID and key. Reads go through direct SQL when the metadata database is SQL Server
 * and through the PaContext entity context otherwise; writes always use the entity context. The
 * parameter-based GetSecureValue maps an item type to two parameter names and either takes the
 * value straight from the parameters or looks it up by key and project ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// <b>Class to store, read, and update database secure values.</b>
    /// </summary>
    public class SecureValueStorage
    {
        /// <summary>
        /// Supplies the connection string for every query; the storage class keeps no other state.
        /// </summary>
        private readonly Core.SqlCore _core;

        /// <summary>
        /// Constructor method.
        /// </summary>
        public SecureValueStorage(Core.SqlCore sqlcore)
        {
            _core = sqlcore;
        }

        /// <summary>
        /// Enum ItemType
        /// </summary>
        public enum ItemType
        {
            /// <summary>
            /// The numeric value of each member is what is stored in the type column, so reordering
            /// members would change which rows match.
            /// </summary>
            Generic, Odbc, Sap, Salesforce, Sql, OleDb, SelvanoMea
        }

        /// <summary>
        /// Gets secure value matching actual value.
        /// </summary>
        public string GetSecureValue(ItemType itemType, long projectId, string key, bool beginTransaction = false)
        {
            // Other metadata databases than SQL Server are read through the metadata context
            if (!Core.SqlCore.IsSqlServerMetadataDatabase)
            {
                // Returns the first matching value, or null when no row matches.
                return Sql.Entities.PaContext.OperationWrapper(_core.ConnectionString, dbContext => dbContext.KeyValueStore
                    .Where(row => row.Type == (int)itemType && row.ProjectId == projectId && row.Key == key).Select(row => row.Value).FirstOrDefault(), nameof(GetSecureValue));
            }

            // The query runs through SqlUtils.ExecuteDeadlockingAction, and beginTransaction is
            // passed on when the operation is opened.
            return SqlUtils.ExecuteDeadlockingAction(() => SqlDatabaseOperation.OperationWrapper(() => SqlDatabaseOperation.GetSafeOperation(_core.ConnectionString, null, beginTransaction), operation =>
            {
                SqlCommand command = operation.CreateCommand(@"
SELECT TOP 1 
  KVS_VALUE
  FROM PA_KEY_VALUE_STORE
   WHERE  KVS_TYPE = @itemType AND KVS_PROJECT_ID = @projectId AND KVS_KEY = @key
");

                // The enum is sent as its integer value in a BigInt parameter.
                command.Parameters.Add(new SqlParameter("@itemType", SqlDbType.BigInt) { Value = (int)itemType });
                command.Parameters.Add(new SqlParameter("@projectId", SqlDbType.BigInt) { Value = projectId });
                command.Parameters.Add(new SqlParameter("@key", SqlDbType.NVarChar) { Value = key });

                using (var stackReader = command.ExecuteStackReader())
                {
                    // No row gives null, the same result as the entity path; a row whose value is
                    // NULL also gives null through GetNullableString.
                    if (!stackReader.Read())
                        return null;

                    return stackReader.GetNullableString();
                }
            }, nameof(GetSecureValue)));
        }

        /// <summary>
        /// Creates, changes or (with a null value) deletes a secure value. Returns false when the value is expected to exist and
        /// does not, or is expected to be new and exists already.
        /// </summary>
        public bool SetSecureValue(long? projectId, ItemType itemType, string key, string value, bool expectSecretToExist)
        {
            return Sql.Entities.PaContext.OperationWrapper(_core.ConnectionString, dbContext =>
            {
                var item = dbContext.KeyValueStore.FirstOrDefault(row => row.Type == (int)itemType && row.ProjectId == projectId && row.Key == key);
                // Checks existence before any change. Example: expecting the value to exist when
                // there is no row returns false, and nothing is saved.
                if ((item != null) != expectSecretToExist)
                    return false;

                // A null value means deletion; the row is added when absent, otherwise only its
                // value is replaced.
                if (value == null)
                    dbContext.KeyValueStore.Remove(item);
                else if (item == null)
                    dbContext.KeyValueStore.Add(new Sql.Entities.DbKeyValueStore { Type = (int)itemType, ProjectId = projectId, Key = key, Value = value });
                else
                    item.Value = value;
                dbContext.SaveChanges();
                return true;
            }, nameof(SetSecureValue));
        }

        /// <summary>
        /// Gets secure value matching actual values sent through parameters.
        /// Throw Exception if there is problem obtaining the value.
        /// </summary>
        public string GetSecureValue(ItemType itemType, IDictionary<string, string> parameters)
        {
            // key names the parameter that holds a store key; defaultParameter names the parameter
            // that holds the value directly.
            string key;
            string defaultParameter;
            switch (itemType)
            {
                case ItemType.Sap:
                    key = "SapPWKey";
                    defaultParameter = "SapPW";
                    break;
                case ItemType.Salesforce:
                    key = "SalesforcePWKey";
                    defaultParameter = "SalesforcePW";
                    break;
                case ItemType.Odbc:
                    key = "OdbcConnectionStringKey";
                    defaultParameter = "OdbcConnectionString";
                    break;
                case ItemType.OleDb:
                    key = "OleDbConnectionStringKey";
                    defaultParameter = "OleDbConnectionString";
                    break;
                case ItemType.Sql:
                    key = "SqlConnectionStringKey";
                    defaultParameter = "SqlConnectionString";
                    break;
                // Generic, SelvanoMea and any unknown value are rejected here before any parameter
                // is read.
                default: throw UnsupportedOperation.Make($"Unsupported '{itemType}' value.", "Unsupported operation.");
            }

            var secureKey = Functions.GetParameterValue(parameters, key, null, true);
            string result;
            // An empty key parameter means the value must come from the parameters directly, and
            // it has to be present and not empty.
            if (string.IsNullOrEmpty(secureKey))
            {
                result = Functions.GetParameterValue(parameters, defaultParameter, null, true);
                if (result == null)
                    throw UnsupportedOperation.Make($"'{defaultParameter}' parameter is missing", "Unsupported operation.");
                if (string.IsNullOrEmpty(result))
                    throw UnsupportedOperation.Make($"'{defaultParameter}' parameter is empty", "Unsupported operation.");
            }
            else
            {
                // A store lookup needs a project ID; 0, which is also the default when the
                // parameter is absent, counts as missing.
                var projectId = Functions.GetParameterValue(parameters, "ProjectId", 0, true);
                if (projectId == 0)
                    throw UnsupportedOperation.Make($"'ProjectId' parameter is missing", "Unsupported operation.");

                // Example: Sap with SapPWKey "k1" and ProjectId 5 reads the Sap row with key "k1"
                // for project 5, without opening a transaction.
                result = GetSecureValue(itemType, projectId, secureKey);
                if (string.IsNullOrEmpty(result))
                    throw UnsupportedOperation.Make($"There is no '{defaultParameter}' key '{secureKey}' for project id {projectId}.", "Unsupported operation.");
            }

            return result;
        }
    }
}
