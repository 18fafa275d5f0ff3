using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Integration;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

/// <summary>
/// Manages cached filtered data tables for InMemoryCore.
/// Handles cache generation, cleanup, and lookup of existing caches, as well as cache id management from the full set of process models.
/// </summary>
public class ModelFilterCache
{
    /// <summary>
    /// Container for cache table info with generation capability.
    /// </summary>
    private interface ICacheTable
    {
        string CacheTableName { get; }
        bool ForceCacheTableGeneration { get; }
        void GenerateCacheTable(DistributedSqlConnection connection);
        ICacheTable ToPersistedCacheTable();
        public SqlDataFrame GetOrCreateDataFrame(Func<string, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>>, SqlDataFrame> createFunc);
    }

    /// <summary>
    /// Represents a table that already exists in the data source and does not require generation.
    /// </summary>
    /// <param name="tableName">The name of the existing data source table.</param>
    private sealed class DataSourceTable(string tableName) : ICacheTable
    {
        public string CacheTableName => tableName;

        public bool ForceCacheTableGeneration => false;

        /// <summary>
        /// Tables found in the data source carry no query, so they cannot be rebuilt until
        /// GetDataFrame replaces them with a CachedDataFrame.
        /// </summary>
        public void GenerateCacheTable(DistributedSqlConnection connection)
        {
            throw new NotSupportedException("Can not generate cached table " + tableName + ". Data frame or query required to generate cache table.");
        }

        public ICacheTable ToPersistedCacheTable()
        {
            throw new NotSupportedException("Can not convert to persisted cached table " + tableName + ".");
        }
        
        /// <summary>
        /// Column types are passed as null because they are not known for a table only discovered
        /// by name.
        /// </summary>
        public SqlDataFrame GetOrCreateDataFrame(Func<string, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>>, SqlDataFrame> createFunc)
        {
            return createFunc(tableName, null);
        }
    }

    /// <summary>
    /// Lightweight container for a cacheTable that enables prolonged use of the CachedDataTable for extended spans of time.
    /// Maintains the state of the generation of tables between uses.
    /// </summary>
    private class CacheTableContainer
    {
        private volatile Task _generationTask;
        private readonly object _generationLockObject = new();
        private volatile ICacheTable cacheTable;

        public ICacheTable CacheTable => cacheTable;
        
        public CacheTableContainer(ICacheTable cacheTable)
        {
            this.cacheTable = cacheTable;
        }

        public void GenerateCacheTable(InMemoryCore core, DistributedSqlConnection connection, long modelId, string hashValue, bool force, bool waitForCompletion)
        {
            // A forced regeneration discards any finished or running task so a new one is always
            // started, for example when the table has been dropped from the data source; a task
            // still running from before keeps going but, finding _generationTask null or replaced,
            // will not mark itself completed.
            if (force)
            {
                lock (_generationLockObject)
                {
                    _generationTask = null;
                }
            }
            // Unlocked fast path: once a task exists (running or Task.CompletedTask) the table is
            // being or has been generated and nothing more is started. The check is repeated
            // inside the lock so two callers cannot both start generation.
            if (_generationTask != null)
            {
                return;
            }

            lock (_generationLockObject)
            {
                if (_generationTask != null)
                {
                    return;
                }
                // Start the operation asynchronously with a new session and do not register
                _generationTask = StartGenerationInBackground(core.SessionManager.CurrentSession);

                // Runs on the captured session rather than the caller's, because the body executes
                // on a pool thread after the yield, where SessionManager.CurrentSession would
                // otherwise not be the one the request started with.
                async Task StartGenerationInBackground(Session.Session session)
                {
                    // Need to yield here so the _generationTask can be assigned avoiding a race condition from nesting another
                    // synchronous SQL query inside this one (only assigned when it completes).
                    await Task.Yield();
                    ILogger logger = core.ModelFilterCache._logger;
                    logger.WriteLogEntry($"Initializing the creation of cached event data table for model id={modelId} for filter having hash \"{hashValue}\"", ErrorCode.Information);
                    try
                    {
                        // Helper calculations launched from this process may be using the SessionManager.CurrentSession for read/write/create/delete operations, so we need to make the current session visible for it.
                        core.SessionManager.CurrentSession = session;
                        cacheTable.GenerateCacheTable(connection);
                    }
                    catch (Exception e)
                    {
                        logger.WriteLogEntryForException(e, "Error occurred while generating cache table " + cacheTable.CacheTableName);
                        throw;
                    }
                    logger.WriteLogEntry("Cache table named \"" + cacheTable.CacheTableName + "\" will be used for specified cached data table.", ErrorCode.Information);
                    ICacheTable persistedCacheTable = cacheTable.ToPersistedCacheTable();
                    // Swapped only after generation succeeded, so on an exception the container
                    // keeps the original table and _generationTask remains the faulted task, which
                    // later callers with waitForCompletion rethrow unless force resets it.
                    System.Threading.Interlocked.Exchange(ref cacheTable, persistedCacheTable);
                    lock (_generationLockObject)
                    {
                        // A forced call between start and finish sets _generationTask to null and
                        // starts a newer task; returning here keeps this older run from
                        // overwriting that state with a completed task.
                        if (_generationTask == null)
                        {
                            // This generation has been cancelled in the meantime, so we do not mark it as completed.
                            return;
                        }
                        _generationTask = Task.CompletedTask;
                    }
                }
            }
            if (waitForCompletion)
            {
                // Blocks the calling thread on the background task and rethrows its exception. The
                // task can be null here only if a concurrent forced call cleared it in between.
                _generationTask?.GetAwaiter().GetResult();
            }
        }
        /// <summary>
        /// With markAsGenerated the table counts as already existing in the data source, so no
        /// background generation is started for it later unless forced; the swap happens under the
        /// lock so a generation finishing at the same time cannot interleave with it.
        /// </summary>
        public void SetCacheTable(ICacheTable newCacheTable, bool markAsGenerated)
        {
            if (markAsGenerated)
            {
                lock (_generationLockObject)
                {
                    _generationTask = Task.CompletedTask;
                    System.Threading.Interlocked.Exchange(ref cacheTable, newCacheTable.ToPersistedCacheTable());
                }
            }
            else
            {
                System.Threading.Interlocked.Exchange(ref cacheTable, newCacheTable);
            }
        }
    }

    /// <summary>
    /// Cache table container that carries debug metadata describing its configuration.
    /// </summary>
    [DebuggerDisplay("{this.GetDebugConfigurationString()}")]
    private class DebugCacheTableContainer : CacheTableContainer
    {
        /// <summary>
        /// Read once per process; changing the environment variable requires a restart to take
        /// effect.
        /// </summary>
        internal static readonly bool Enabled = Environment.GetEnvironmentVariable("PA_DEBUG_CACHE_TABLES") == "1";

        private readonly string debugMetadata;

        public DebugCacheTableContainer(ICacheTable cacheTable, string debugMetadata) : base(cacheTable)
        {
            this.debugMetadata = debugMetadata;
        }

        public string GetDebugConfigurationString()
        {
            return debugMetadata;
        }
    }

    
    /// <summary>
    /// A cache table registered in the data source such that it can be reused for other calculations.
    /// No longer locked to a particular DataFrame
    /// </summary>
    /// <param name="cacheTableRef"></param>
    /// <param name="sqlScriptTemplate"></param>
    /// <param name="columns"></param>
    private class CachedDataSourceTable(Selvano.Utils.DataSourceTableReference cacheTableRef, SqlDataFrame.SqlScriptTemplate sqlScriptTemplate, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns) : ICacheTable
    {
        public string CacheTableName => cacheTableRef.TableName;

        public virtual bool ForceCacheTableGeneration => false;

        /// <summary>
        /// The script template is created without a drop-if-exists command, so this assumes the
        /// table is absent or that CreateCacheTable handles an existing one.
        /// </summary>
        public virtual void GenerateCacheTable(DistributedSqlConnection connection)
        {
            connection.CreateCacheTable(cacheTableRef, sqlScriptTemplate);
        }

        public ICacheTable ToPersistedCacheTable()
        {
            // Drops the data frame reference so a long-lived container does not keep the
            // generating query alive, while keeping enough to recreate the table by script.
            return new CachedDataSourceTable(cacheTableRef, sqlScriptTemplate, columns);
        }
        
        public virtual SqlDataFrame GetOrCreateDataFrame(Func<string, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>>, SqlDataFrame> createFunc)
        {
            return createFunc(CacheTableName, columns);
        }
    }

    /// <summary>
    /// A cache table registered in the data source such that it can be reused for other calculations and a DataFrame to allow re-generating it.
    /// </summary>
    /// <param name="cacheTableRef"></param>
    /// <param name="sqlScriptTemplate"></param>
    /// <param name="dataFrame"></param>
    /// <param name="modelFilterCache"></param>
    private class CachedDataFrame(DataSourceTableReference cacheTableRef, SqlDataFrame.SqlScriptTemplate sqlScriptTemplate, SqlDataFrame dataFrame, ModelFilterCache modelFilterCache): CachedDataSourceTable(cacheTableRef, sqlScriptTemplate, dataFrame.ColumnTypes)
    {
        public override bool ForceCacheTableGeneration => dataFrame.ForceCacheTableGeneration;

        /// <summary>
        /// Returns a clone so callers can chain operations without modifying the data frame kept
        /// for regenerating the table.
        /// </summary>
        public override SqlDataFrame GetOrCreateDataFrame(Func<string, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>>, SqlDataFrame> createFunc)
        {
            return dataFrame.Clone(true);
        }

        /// <summary>
        /// The data frame may read other cache tables; after creating this one, each of those is
        /// given a chance to be restored, also when creation fails, so tables it depends on are
        /// brought back if they were evicted.
        /// </summary>
        public override void GenerateCacheTable(DistributedSqlConnection connection)
        {
            try
            {
                base.GenerateCacheTable(connection);
            }
            finally
            {
                foreach (string tableName in dataFrame.CacheTables)
                {
                    modelFilterCache.TryRestoreCacheTable(connection, tableName, false);
                }
            }
        }
    }

    private InMemoryCore core;

    private readonly ConcurrentDictionary<string, AtomicLazy<CacheTableContainer>> _cacheTables;
    private readonly ConcurrentDictionary<long, AtomicLazy<bool>> _initializedModels;
    private readonly ConcurrentDictionary<long, object> _modelLocks;
    private readonly ILogger _logger;

    public ModelFilterCache(InMemoryCore core)
    {
        this.core = core;
        _cacheTables = new ConcurrentDictionary<string, AtomicLazy<CacheTableContainer>>();
        _initializedModels = new ConcurrentDictionary<long, AtomicLazy<bool>>();
        _modelLocks = new ConcurrentDictionary<long, object>();
        // Left null when no logging factory is configured; the logger extension calls below then
        // receive null.
        _logger = Log.Factory != null ? Log.GetLogger<ModelFilterCache>() : null;
    }

    /// <summary>
    /// The key is "&lt;modelId&gt;_&lt;hash&gt;", for example "42_ab12"; DropModels and
    /// GetCacheConfigurations rely on the model id coming before the first underscore.
    /// </summary>
    private static string GetCacheKey(long modelId, string hashValue)
    {
        return $"{modelId}_{hashValue}";
    }

    private string GetHashValue(bool isOcelModel, SelectionConfiguration filterConfiguration, IDictionary<ColumnRole, string> eventColumnRoleMappings, IDictionary<ColumnRole, string> caseColumnRoleMappings)
    {
        // With CacheOnlyPrimaryKeysForFilters, a filtered table holds only key columns while an
        // unfiltered one holds all columns, so the flag is part of the hash to keep the two shapes
        // from sharing a table name.
        bool generateCacheTable = !core.CacheOnlyPrimaryKeysForFilters
                                  || (filterConfiguration?.Items?.Count ?? 0) == 0;
        // Alphabetical serialization together with the sorted dictionaries below makes equal
        // configurations hash equally regardless of property or key order.
        string filterConfigurationString = Selvano.Utils.Functions.JsonSerializeAlphabetically(filterConfiguration, Formatting.None);
        // For OCEL models the role mappings are left out of the hash entirely, so tables are
        // shared regardless of the mappings passed.
        string eventColumnRoleMappingsString = isOcelModel || eventColumnRoleMappings == null ? "" : Selvano.Utils.Functions.JsonSerializeAlphabetically(new SortedDictionary<ColumnRole, string>(eventColumnRoleMappings), Formatting.None);
        string caseColumnRoleMappingsString = isOcelModel || caseColumnRoleMappings == null ? "" : Selvano.Utils.Functions.JsonSerializeAlphabetically(new SortedDictionary<ColumnRole, string>(caseColumnRoleMappings), Formatting.None);
        // The "gen_3" constant is hashed too; changing it gives every configuration a new hash and
        // so new table names, leaving existing tables unmatched.
        string rawString = $"[\"gen_{3}\",{generateCacheTable},{filterConfigurationString},{eventColumnRoleMappingsString},{caseColumnRoleMappingsString}]";
        return HashGenerator.ComputeHashString(rawString);
    }

    private SelectionConfiguration NormalizeFilterConfiguration(ModelCalculationContext context, SelectionConfiguration filterConfiguration)
    {
        // A configuration with neither rules nor a perspective counts as no filter, so it hashes
        // the same as null and shares the unfiltered table.
        if (filterConfiguration == null || (filterConfiguration.Items == null && filterConfiguration.Perspective == null))
        {
            return null;
        }
        // The perspective is copied so that filling defaults and sorting never modify the caller's
        // configuration.
        OcelPerspective perspective = filterConfiguration.Perspective?.MakeCopy();
        if (perspective != null && perspective.MasterDataObjectTypes == null)
        {
            // Missing master data object types are replaced by the model defaults, so an explicit
            // default list and an omitted one hash the same.
            perspective.MasterDataObjectTypes = context.Model.GetDefaultMasterDataObjectTypes();
        }
        else if (perspective?.MasterDataObjectTypes != null)
        {
            perspective.MasterDataObjectTypes = perspective.MasterDataObjectTypes.OrderBy(objectType => objectType).ToList();
        }
        if (perspective?.EventSourceObjectTypes != null)
        {
            perspective.EventSourceObjectTypes = perspective.EventSourceObjectTypes.OrderBy(objectType => objectType).ToList();
        }
        SelectionConfiguration conf = new SelectionConfiguration()
        {
            Perspective = perspective,
            Items = filterConfiguration.Items,
            OcelItems = filterConfiguration.OcelItems,
            CacheTableType = filterConfiguration.CacheTableType
        };
        if (filterConfiguration.Items is { Count: > 0 })
        {
            // Rules are reordered into the same sequence
            // TryFindExistingTableWithCompatibleFilterRuleSubset builds, and duplicates within a
            // compatible sequence are dropped, so equivalent rule lists in any order give one
            // hash.
            conf.Items = SplitFilterRulesByGranularityAndSort(filterConfiguration.Items)
                .SelectMany(static seq => seq.Select(static item => item.Item1))
                .ToList();
        }
        else
        {
            conf.Items = null;
        }
        // An empty OcelItems list is normalized to null so that empty and absent produce the same
        // hash.
        if ((filterConfiguration.OcelItems?.Count ?? 0) == 0)
        {
            conf.OcelItems = null;
        }
        return conf;
    }

    /// <summary>
    /// Verifies which cached table actually exist at a point in time since table may have been dropped when there is pressure for disk space and not all tables naturally fit into the set.
    /// Also checks which old cache tables actually still exist in a specific data source than is in use.
    /// </summary>
    /// <param name="model"></param>
    private void CheckExistingCacheTablesInDataSource(CoreObject.Model model)
    {
        // Runs at most once per model until ClearCache; AtomicLazy keeps concurrent first callers
        // from listing the data source more than once.
        _ = _initializedModels.GetOrAdd(model.Id,
            b => new AtomicLazy<bool>(() =>
        {
            int prefixLength = GetCacheTableNamePrefix().Length;
            var cacheTableNames = model.GetCacheTableNames(core).ToArray();
            if (cacheTableNames.Length > 0)
            {
                Log.WriteLogEntry($"Found {cacheTableNames.Length} cache tables with hash values for model {model.Id} already existing in the data source");
                foreach (string tableName in cacheTableNames)
                {
                    // This relies on tables being added or touched by DataSourceTableManager from the least recently used to the most recently used, preserving the most recently used tables
                    // for subsequent sessions and only removing the least recently used ones when the set is full.
                    string hash = tableName.Substring(prefixLength);
                    // GetOrAdd keeps an entry already created in this process and only registers
                    // names not known yet; these entries are placeholders that are rebuilt on
                    // first use.
                    _cacheTables.GetOrAdd(hash, _ => new AtomicLazy<CacheTableContainer>(() => DebugCacheTableContainer.Enabled ? new DebugCacheTableContainer(new DataSourceTable(tableName) , "<null>") : new CacheTableContainer(new DataSourceTable(tableName))));
                }
            }
            return true;
        })).Value;
    }

    /// <summary>
    /// Builds an expression text; the object type and serialized rules are string-encoded before
    /// being embedded in quotes so they cannot end the string literal early.
    /// </summary>
    public static string OcelGetCasesDataExpression(long modelId, string objectType, IList<OcelFilterRule> filterRules = null, string additionalChainedExpression = null)
    {
        if (!string.IsNullOrEmpty(additionalChainedExpression))
        {
            additionalChainedExpression = ".{" + additionalChainedExpression + "}";
        }
        // With no OCEL rules no join is emitted, so all objects of the type are returned.
        string discreteDataFiltering = filterRules == null || filterRules.Count == 0 ? "" :
$$"""
  let ocelFilterRules = ParseJson("{{Selvano.Utils.Functions.JsonStringEncode(JsonConvert.SerializeObject(filterRules), '"')}}");
  let filteredObjects = _model.CacheTableSqlDataFrame(#{ "Perspective": #{}, "OcelItems": ocelFilterRules, "CacheTableType": "Objects" });
  caseData = caseData
    .Join(filteredObjects.Select(["_OcelObjectId": "OcelObjectId"]), ["OcelObjectId": "_OcelObjectId"], "inner")
    .RemoveColumns(["_OcelObjectId"]);
""";
        
        return
$$"""
{
  let _model = ModelById({{modelId}});
  let caseData = _system.Ocpm.GetObjectTypeAsCaseData(
     _model,
     "{{Selvano.Utils.Functions.JsonStringEncode(objectType, '"')}}"
  );
{{discreteDataFiltering}}
  caseData{{additionalChainedExpression}}
}
""";
    }
    
    /// <summary>
    /// The events of an OCEL model seen from an object type: each event (of the event types given)
    /// once for each object of the type it relates to, with that object's id as OcelObjectId.
    /// </summary>
    public static string OcelGetEventsDataExpression(string objectType, IList<string> eventTypes = null)
    {
        string Encode(string label) => Selvano.Utils.Functions.JsonStringEncode(label, '"');
        string eventTypeFiltering = eventTypes == null ? "" : $".IncludeOnlyValues(\"OcelEventType\", [{string.Join(", ", eventTypes.Select(eventType => $"\"{Encode(eventType)}\""))}])";
        return
$$"""
{
  let objectsOfType = _model.OcelObjects.SqlDataFrame.Select(["_OcelObjectId": "OcelObjectId", "OcelObjectType"]).IncludeOnlyValues("OcelObjectType", ["{{Encode(objectType)}}"]);
  let eventToObject = _model.OcelEventToObject.SqlDataFrame.Join(objectsOfType, ["OcelObjectId": "_OcelObjectId"], "inner").Select(["_OcelEventId": "OcelEventId", "OcelObjectId"]);
  _model.OcelEvents.SqlDataFrame{{eventTypeFiltering}}.Join(eventToObject, ["OcelEventId": "_OcelEventId"], "inner").RemoveColumns(["_OcelEventId"])
}
""";
    }

    /// <summary>
    /// gets the case data for a specific object type in an OCEL model.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="configuration">OcelPerspective containing the name of the object type to view the case data for.</param>
    /// <returns></returns>
    private static SqlDataFrame OcelGetCasesDataForObjectType(ModelCalculationContext context, SelectionConfiguration configuration)
    {
        CoreObject.Model model = context.Model;
        // > Return the case data for the specified object type
        if (!model.IsOcelModel)
        {
            throw new CalculationException("OcelApplyPerspective: Model is not an OCEL model.", ExceptionCodes.InvalidModelType);
        }
        string objectType = configuration.Perspective?.ObjectType;
        // No object type in the perspective means no case data; callers receive null.
        if (objectType == null)
        {
            return null;
        }
        string query = OcelGetCasesDataExpression(model.Id, objectType, configuration.OcelItems);
        
        SqlDataFrame df = (SqlDataFrame) context.EvaluateExpression(query);
        df.ColumnRoleMappings = new Dictionary<ColumnRole, string>(OcelFile.DefaultCaseColumnMapping);
        df.PrimaryKey = new List<string>(){"OcelObjectId"};
        ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes = model.GetOcelCaseColumnsForObjectType(context.Core.DataTableManager, objectType);
        // Keeps the column types the expression produced when the model has none for this object
        // type.
        if (columnTypes != null) df.ColumnTypes = columnTypes;
        return df;
    }
    
    
    
    /// <summary>
    /// Prepares a cache table for the given context and filter configuration.
    /// </summary>
    public SqlDataFrame PrepareCacheTable(ModelCalculationContext context, DataTable eventsDataTable, DataTable casesDataTable, SelectionConfiguration filterConfiguration, IDictionary<ColumnRole, string> eventColumnRoleMappings, IDictionary<ColumnRole, string> caseColumnRoleMappings, bool allowNewCacheTableCreation, bool blockUntilCacheTableCreated, SqlDataFrame customDataDf = null)
    {
        // Normalizing before hashing is what lets differently ordered but equal configurations
        // find the same table.
        filterConfiguration = NormalizeFilterConfiguration(context, filterConfiguration);
        CoreObject.Model model = context.Model;
        CheckExistingCacheTablesInDataSource(model);
        bool isOcelModel = model.IsOcelModel;
        string hashValue = GetHashValue(isOcelModel, filterConfiguration, eventColumnRoleMappings, caseColumnRoleMappings);
        string key = GetCacheKey(model.Id, hashValue);

        DistributedSqlConnection distributedSqlConnection = eventsDataTable.GetSqlDataSourceConnection(context.Core);
        FilterDetails details = new FilterDetails(context, filterConfiguration, hashValue, eventsDataTable,
            casesDataTable,
            distributedSqlConnection, eventColumnRoleMappings, caseColumnRoleMappings, customDataDf);

        // Only discrete OCEL rules on a Cases table disable creation here; such tables are instead
        // generated through ForceCacheTableGeneration set in DataGenerator.
        if (isOcelModel && filterConfiguration.CacheTableType == CacheTableType.CaseData && (filterConfiguration.OcelItems?.Count > 0))
        {
            // Because the name of the cached table has to match the name of the object one is filtering, so that the discrete rule filtering is aware it does not have to refilter the objects, each one of these cached tables can only handle the discrete rules filter rules attached to one of the object type's perspective
            // Therefore, there should be no logic that could end up with a different discrete rule being applied to a table under the same name and it is generated, so there must not be tables with filters on objects which then nullifies the effect of the discrete rules which cause the cached entities to disappear (could happen if only the hash is used to find an appropriate cached table).
            allowNewCacheTableCreation = false;
        }
        
        AtomicLazy<CacheTableContainer> cacheTableContainerLazy ;
        SqlDataFrame df;
        var lockObject = _modelLocks.GetOrAdd(model.Id, _ => new object());
        // The per-model lock serializes additions to _cacheTables for one model with DropModels,
        // which removes them under the same lock.
        lock (lockObject)
        {
            if (allowNewCacheTableCreation)
            {
                cacheTableContainerLazy = _cacheTables.GetOrAdd(key, _ => details.CreateLazy( true, blockUntilCacheTableCreated));
            }
            else
            {
                // dont use _cacheTables.GetOrAdd since it could add a lazy that was generated outside of the lock
                if (!_cacheTables.TryGetValue(key, out cacheTableContainerLazy))
                {
                    // The lazy is kept local and is not registered, so a request without creation
                    // rights cannot leave behind an entry for a table that was never built.
                    cacheTableContainerLazy = details.CreateLazy( false, blockUntilCacheTableCreated);
                }
            }
        }
        
        // Evaluated outside the lock because building the data frame may call PrepareCacheTable
        // recursively for the same model.
        CacheTableContainer container = cacheTableContainerLazy.Value;
        df = details.GetDataFrame(container, allowNewCacheTableCreation, blockUntilCacheTableCreated);

        // Forces syncing the cache table's existence over to all nodes if it has been newly created or just changed (as such rules, whether filter rules or just the perspective can change an OCEL Cases table even when the objects have already been generated). 
        if (allowNewCacheTableCreation || df.ForceCacheTableGeneration)
        {
            // Records the table name on the data frame so other nodes reading it can restore the
            // table through TryRestoreCacheTable when missing.
            df.AppendCacheTable(container.CacheTable.CacheTableName);
            if (!allowNewCacheTableCreation)
            {
                // Can happen if blockUntilCacheTableCreated is false. Ideally, we'd want to sync up the cachetable's existence to the other nodes as soon as it is created, but the fluent api makes this difficult (should be refactored), so we settle on refreshing the schema when connected to any node whenever need since using ExecuteSqlScriptForDataSource is an extension of the DataFrame library that has no Core/connection references.
                lockObject = _modelLocks.GetOrAdd(model.Id, _ => new object());
                lock (lockObject)
                {
                    // GetOrAdd keeps any entry another thread registered meanwhile, so the first
                    // registered container wins.
                    _cacheTables.GetOrAdd(key, _ => cacheTableContainerLazy);
                }
            }
        }
        return df;
    }

    /// <summary>
    /// Looks for an existing cache table that was created with the largest compatible subset of the requested filter rules
    /// and prepares the remaining filter configuration to be applied on top of it.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="currentHashValue"></param>
    /// <param name="eventsDataTable"></param>
    /// <param name="eventsDf"></param>
    /// <param name="casesDataTable"></param>
    /// <param name="filterConfiguration"></param>
    /// <param name="remainingFilterConfiguration"></param>
    /// <param name="remainingEventsDf"></param>
    /// <param name="eventColumnRoleMappings"></param>
    /// <param name="caseColumnRoleMappings"></param>
    /// <param name="sourceEventsExpression"></param>
    /// <param name="allowNewCacheTableCreation"></param>
    /// <param name="redirectedContainer">Found cache table that fits or null if nothing has been found</param>
    private void GetCompatibleCacheTableSource(ModelCalculationContext context, string currentHashValue, DataTable eventsDataTable,
        SqlDataFrame eventsDf, DataTable casesDataTable,
        SelectionConfiguration filterConfiguration,
        IDictionary<ColumnRole, string> eventColumnRoleMappings, IDictionary<ColumnRole, string> caseColumnRoleMappings,
        bool allowNewCacheTableCreation,
        out SelectionConfiguration remainingFilterConfiguration, out SqlDataFrame remainingEventsDf, out string sourceEventsExpression, out CacheTableContainer redirectedContainer)
    {
        CoreObject.Model model = context.Model;

        redirectedContainer = null;
        // Captured before the search because matched rules may have been deduplicated; equal
        // counts then mean the found table covers all requested rules.
        int requestedFilterRuleCount = filterConfiguration.Items?.Count ?? 0;
        if (TryFindExistingTableWithCompatibleFilterRuleSubset(
            model, currentHashValue, filterConfiguration, eventColumnRoleMappings, caseColumnRoleMappings,
            out List<SelectionOperation> matchedFilterRules, out List<SelectionOperation> remainingFilterRules, out CacheTableContainer cacheTableContainer))
        {
            SelectionConfiguration exactFilterConfiguration =
                new SelectionConfiguration()
                {
                    Perspective = filterConfiguration.Perspective,
                    Items = matchedFilterRules,
                    OcelItems = filterConfiguration.OcelItems,
                    CacheTableType = filterConfiguration.CacheTableType
                };
            remainingFilterConfiguration = new SelectionConfiguration(){Perspective = filterConfiguration.Perspective, Items = remainingFilterRules, OcelItems = filterConfiguration.OcelItems, CacheTableType = filterConfiguration.CacheTableType};
            // A placeholder discovered in the data source has no query yet; preparing it with the
            // matched rules turns it into a CachedDataFrame able to regenerate the table.
            if (cacheTableContainer.CacheTable is DataSourceTable)
            {
                PrepareCacheTable(context, eventsDataTable, casesDataTable, exactFilterConfiguration, eventColumnRoleMappings, caseColumnRoleMappings, allowNewCacheTableCreation, false, null);
            }

            // All rules matched in another order, which only happens when the order-sensitive hash
            // differs; the caller then reuses that table directly.
            if (requestedFilterRuleCount == matchedFilterRules.Count)
            {
                _logger.WriteLogEntry($"Reusing cache table having all the requested {requestedFilterRuleCount} filter rules in different order than requested. Using cache table named: {cacheTableContainer.CacheTable.CacheTableName}");
                remainingEventsDf = null;
                sourceEventsExpression = null;
                redirectedContainer = cacheTableContainer;
                return;
            }
            // The remaining rules are applied on top of the partial table, read with the requested
            // column types.
            remainingEventsDf = eventsDataTable.GetCacheTableSqlDataFrame(core, eventColumnRoleMappings, cacheTableContainer.CacheTable.CacheTableName, model.IsOcelModel, eventsDf.ColumnTypes, false);
            // The expression lets the generated query refer to the partial table again on other
            // nodes, where only expressions are serialized.
            sourceEventsExpression =
                ExpressionBuilder.MODEL_VARIABLE_NAME + "." + GetCacheTableUsageExpression(exactFilterConfiguration, eventColumnRoleMappings, caseColumnRoleMappings, allowNewCacheTableCreation);
            if (requestedFilterRuleCount != matchedFilterRules.Count)
            {
                _logger.WriteLogEntry($"Using partial cache table having {matchedFilterRules.Count} of the requested {requestedFilterRuleCount} filter rules processed: {cacheTableContainer}");
            }
            return;
        }
        // Nothing found, return the original one
        remainingEventsDf = eventsDf;
        sourceEventsExpression = null;
        // remainingFilterRules here holds all the requested rules (or the single one) that the
        // search returned.
        remainingFilterConfiguration = new SelectionConfiguration(){Perspective = filterConfiguration.Perspective, Items = remainingFilterRules, OcelItems = filterConfiguration.OcelItems, CacheTableType = filterConfiguration.CacheTableType};
    }

    private ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetCacheColumnTypes(CoreObject.Model model, DataTable eventsDataTable, SqlDataFrame eventsDf, List<SelectionOperation> filterRules)
    {
        if (model.IsOcelModel)
        {
            // With primary-key-only caching, OCEL tables keep just the event and object ids when
            // there are rules; for example two columns instead of every event column.
            if (core.CacheOnlyPrimaryKeysForFilters && filterRules?.Count > 0)
            {
                return new List<KeyValuePair<string, ColumnDataTypeConfiguration>>
                {
                    new("OcelEventId", ColumnDataTypeConfiguration.String),
                    new("OcelObjectId", ColumnDataTypeConfiguration.String)
                };
            }
            return eventsDf.ColumnTypes;
        }
        if (filterRules?.Count > 0)
        {
            return eventsDataTable.GetCacheColumnTypes(core);
        }
        return eventsDataTable.ColumnTypes;
    }

    /// <summary>
    /// Searches the existing cache tables for one that was created with a compatible subset of the requested filter rules.
    /// </summary>
    /// <param name="matchedFilterRules">Filter rules that the found cache table has been created with</param>
    /// <param name="remainingFilterRules">Filter rules that still have to be applied</param>
    /// <param name="cacheTableContainer">Found cache table container</param>
    /// <returns>true if partially a new filter configuration was compatible with found ones</returns>
    private bool TryFindExistingTableWithCompatibleFilterRuleSubset(CoreObject.Model model, string currentHashValue, SelectionConfiguration filterConfiguration,
        IDictionary<ColumnRole, string> eventColumnRoleMappings, IDictionary<ColumnRole, string> caseColumnRoleMappings,
        out List<SelectionOperation> matchedFilterRules, out List<SelectionOperation> remainingFilterRules,
        out CacheTableContainer cacheTableContainer)
    {
        cacheTableContainer = null;
        matchedFilterRules = null;

        var requestedItems = filterConfiguration.Items.ToList();
        // Zero or one rule gives no proper subset worth looking up, so no search is done.
        if (requestedItems.Count == 0)
        {
            remainingFilterRules = new List<SelectionOperation>();
            return false;
        }
        if (requestedItems.Count == 1)
        {
            remainingFilterRules = requestedItems;
            return false;
        }
        remainingFilterRules = new List<SelectionOperation>();
        var sequencesWithNames = SplitFilterRulesByGranularityAndSort(requestedItems);
        SelectionConfiguration candidateConfiguration = new SelectionConfiguration()
        {
            Perspective = filterConfiguration.Perspective,
            OcelItems = filterConfiguration.OcelItems,
            CacheTableType = filterConfiguration.CacheTableType
        };

        // Sequences are dropped from the end one at a time, so earlier sequences are always
        // matched whole and only the last one in scope is tried by subsets.
        while (sequencesWithNames.Count > 0)
        {
            var lastSequenceWithNamesInScope = sequencesWithNames.Last();
            var itemsOfShorterSequences = sequencesWithNames.Take(sequencesWithNames.Count - 1).SelectMany(static seq => seq.Select(static item => item.Item1)).ToList();

            // Larger subsets are tried first so the table covering the most rules wins; for five
            // rules that is up to 32 subsets, including the empty one, per sequence.
            foreach (var namedSubset in lastSequenceWithNamesInScope.SubSetsOf().OrderByDescending(static set => set.Count))
            {
                // Sorting by the rule JSON reproduces the ordering NormalizeFilterConfiguration
                // used when the candidate table was hashed.
                var subset = namedSubset.OrderBy(tupleSo => tupleSo.Item2).Select(tupleSo => tupleSo.Item1);
                // First, keep all items from previous sequences (as they are compatible and can't be split anyway)
                List<SelectionOperation> newFilterRuleSet = itemsOfShorterSequences.Concat(subset).ToList();


                candidateConfiguration.Items = newFilterRuleSet;
                var newHashValue = GetHashValue(model.IsOcelModel, candidateConfiguration, eventColumnRoleMappings, caseColumnRoleMappings);
                // The full set hashes to the requested table itself, which is being built, so it
                // is skipped.
                if (newHashValue == currentHashValue)
                {
                    // Skip the requested filter configuration itself
                    continue;
                }
                
                var key = GetCacheKey(model.Id, newHashValue);
                if (_cacheTables.TryGetValue(key, out var newCacheTableContainer))
                {
                    // Reading Value may build a pending lazy from another request on this thread.
                    cacheTableContainer = newCacheTableContainer.Value;
                    matchedFilterRules = newFilterRuleSet;
                    // Except relies on SelectionOperation equality; rules not found equal stay in
                    // the remaining list.
                    remainingFilterRules = requestedItems.Except(matchedFilterRules).ToList();
                    return true;
                }
            }

            // If not found, continue with the remaining items in the last sequence
            remainingFilterRules = lastSequenceWithNamesInScope.Select(item => item.Item1).Concat(remainingFilterRules).ToList();
            // prepare for the next iteration with one less sequence
            sequencesWithNames = sequencesWithNames.Take(sequencesWithNames.Count - 1).ToList();
        }

        remainingFilterRules = remainingFilterRules.ToList();
        return false;
    }
    
    /// <summary>
    /// Splits the filter rules by their granularity (XLog attribute/case/event level) into groups, sorts them by the string to obtain determinism.
    /// This is necessary since there can be different but compatible Selection Types in the filter rules that mixed together would not be a compatible filter.
    /// Also splits sequences having more than 5 rules into chunks of at most 5 rules.
    /// </summary>
    /// <param name="filterRules">Rules to be sorted and split into compatible sequences</param>
    /// <returns></returns>
    private static List<List<Tuple<SelectionOperation, string>>> SplitFilterRulesByGranularityAndSort(List<SelectionOperation> filterRules)
    {
        // For now, split the filter rules to characterize those existing in a compatible sequence and split off ones (lest that would almost never gain anything as the timeline processing has to be split anyways for each separate, smaller configuration)

        var result = new List<List<Tuple<SelectionOperation, string>>>();

        if (filterRules.Count == 0)
        {
            return result;
        }

        List<Tuple<SelectionOperation, string>> currentSequence = null;
        SelectionOperation lastSelectionOperation = null;
        HashSet<string> itemsAdded = new HashSet<string>();
        
        // A rule that differs in granularity or is a time-based slice always starts a new
        // sequence, so duplicates are removed only within one run of compatible rules.
        foreach (var filterRule in filterRules)
        {
            string filterRuleString = filterRule.ToJson();
            Tuple<SelectionOperation, string> filterRuleWithName = new(filterRule, filterRuleString);
            if (lastSelectionOperation == null || !AreCompatibleSelectionTypes(filterRule, lastSelectionOperation))
            {
                // We need to start a new sequence
                if (currentSequence != null)
                {
                    result.Add(currentSequence);
                }
                currentSequence = [filterRuleWithName];
                itemsAdded.Clear();
                itemsAdded.Add(filterRuleString);
                lastSelectionOperation = filterRule;
            }
            // Compatible with the current sequence: add it unless it is a duplicate
            else if (!itemsAdded.Contains(filterRuleString))
            {
                currentSequence.Add(filterRuleWithName);
                itemsAdded.Add(filterRuleString);
            }
        }

        // Add the last sequence if it is not empty
        if (currentSequence.Count > 0)
        {
            result.Add(currentSequence);
        }

        // Split by length of 5, since it is typically not meaningful to have more than 5 filter rules. 
        result = result.SelectMany(seq =>
        {
            if (seq.Count <= 5)
            {
                return new List<List<Tuple<SelectionOperation, string>>> { seq };
            }
            var splitSequences = new List<List<Tuple<SelectionOperation, string>>>();
            // Longer sequences are cut into chunks of five in input order, e.g. 12 rules become 5,
            // 5 and 2, which bounds the subset search at 32 subsets per chunk.
            for (int i = 0; i < seq.Count; i += 5)
            {
                splitSequences.Add(seq.Skip(i).Take(5).ToList());
            }
            return splitSequences;
        }).ToList();

        // Sort the items within the sequences by hash string to achieve repeatable results.
        return result.Select(seq => seq.OrderBy(tupleSo => tupleSo.Item2).ToList()).ToList();
        
        bool AreCompatibleSelectionTypes(SelectionOperation so1, SelectionOperation so2)
        {
            var g1 = so1.Granularity;
            var g2 = so2.Granularity;
            // Event-granularity rules never combine, even with each other; only equal non-event
            // granularities can share a sequence.
            if (g1 != SelectionGranularity.Event && 
                g2 != SelectionGranularity.Event &&
                g1 == g2
                ) // Case-level or event-level selection can be combined or intersected only with case/event-level ones, but not with the end result of previous attribute selection operations.
            {
                if (so1.Items.All(item => item.Type != SelectionItem.ConfigurationSelectionType.TimeBasedEventSequenceSlice) &&
                    so2.Items.All(item => item.Type != SelectionItem.ConfigurationSelectionType.TimeBasedEventSequenceSlice)
                   )
                {
                    // Time based event sequence slicing has to be split into separate tables to avoid generating incorrect results. 
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Obtains an expression that may be used to make use of cache tables easily, possibly enabling testing performance improvements or generating specific cache tables already.
    /// </summary>
    /// <param name="filterConfiguration"></param>
    /// <param name="eventColumnRoleMappings"></param>
    /// <param name="caseColumnRoleMappings"></param>
    /// <returns></returns>
    public static string GetCacheTableUsageExpression(SelectionConfiguration filterConfiguration, IDictionary<ColumnRole, string> eventColumnRoleMappings, IDictionary<ColumnRole, string> caseColumnRoleMappings, bool? allowCacheTableCreation = null, bool? blockUntilCacheTableCreated = null)
    {
        string configurationString = filterConfiguration.JsonSerializeAlphabetically();
        // JSON braces become "#{" since the expression language writes object literals that way.
        string eventColumnRoleMappingsString = JsonConvert.SerializeObject(eventColumnRoleMappings)
            .Replace("{", "#{");
        string caseColumnRoleMappingsString = JsonConvert.SerializeObject(caseColumnRoleMappings)
            .Replace("{", "#{");
        var optionalParameters = new Dictionary<string, string>();
        if (allowCacheTableCreation != null)
        {
            // Booleans are lowercased because .NET prints them as "True"/"False".
            optionalParameters["AllowCreatingCacheTables"] = allowCacheTableCreation.ToString().ToLower();
        }
        if (blockUntilCacheTableCreated != null)
        {
            optionalParameters["BlockUntilCacheTableCreated"] = blockUntilCacheTableCreated.ToString().ToLower();
        }
        string optionalParametersString = optionalParameters.Count > 0 ? JsonConvert.SerializeObject(optionalParameters).Replace("{", "#{") : "null";
        return $"CacheTableSqlDataFrame(ParseJson(\"{configurationString.EncodeLabel()}\"), {eventColumnRoleMappingsString}, {caseColumnRoleMappingsString}, {optionalParametersString})";
    }

    /// <summary>
    /// Attempts to restore an evicted filtered data table so it can be read by another node, since for these cases only the data frame expression is serialized.
    /// </summary>
    public bool TryRestoreCacheTable(DistributedSqlConnection connection, string tableName, bool force)
    {
        // Parse model id from table name: ..._<modelId>_<digest>
        int idx = tableName.LastIndexOf("_", StringComparison.InvariantCultureIgnoreCase);
        if (idx == -1)
        {
            return false;
        }
        string cacheHash = tableName.Substring(idx + 1);
        string modelKeyPrefix = tableName.Substring(0, idx);
        idx = modelKeyPrefix.LastIndexOf("_", StringComparison.InvariantCultureIgnoreCase);
        if (idx == -1)
        {
            return false;
        }
        // Throws FormatException when the part before the last underscore is not a number.
        long modelId = Convert.ToInt64(modelKeyPrefix.Substring(idx + 1));

        if (force)
        {
            _logger.WriteLogEntry($"Cache table {tableName} for model {modelId} has disappeared. Trying to recreate...");
        }

        string key = GetCacheKey(modelId, cacheHash);
        
        // Only tables known to this process can be restored; an entry must have been registered on
        // this node.
        if (_cacheTables.TryGetValue(key, out var cacheTableContainerLazily))
        {
            // force is passed as both the force and the wait flags, so a forced restore blocks
            // until the table exists, while the unforced one from CachedDataFrame only starts
            // generation if none was done.
            cacheTableContainerLazily.Value.GenerateCacheTable(core, connection, modelId, cacheHash, force, force);
            return true;
        }
        _logger.WriteLogEntry("Failed to recreate cache table " + tableName + ".", ErrorCode.InvalidTileConfigurationError);
        return false;
    }

    /// <summary>
    /// DropModels in data source.
    /// </summary>
    public void DropModels(DistributedSqlConnection connection, ICollection<long> modelIds)
    {
        if (modelIds.Count == 0)
        {
            return;
        }
        _logger.WriteLogEntry("Dropping cached filtered event data tables linked to models: " + string.Join(",", modelIds));
        // Tables are dropped by name pattern with "%" as wildcard, removing every hash for each
        // model; with a null connection only the in-memory entries are removed.
        connection?.DropMatchingTables(modelIds.Select(modelId => GetCacheTableNamePrefix(modelId) + "%").ToList());
        // Remove any cached data tables for specified models since they have been dropped from the data and no new models will take up those old model id's.
        foreach (long modelId in modelIds)
        {
            // The trailing underscore keeps model 1 from matching keys of model 12.
            var cacheKeyPrefix = $"{modelId}_";
            var lockObject = _modelLocks.GetOrAdd(modelId, _ => new object());
            lock (lockObject)
            {
                foreach (var kvp in _cacheTables.Where(kv => kv.Key.StartsWith(cacheKeyPrefix)).ToList())
                {
                    _cacheTables.TryRemove(kvp.Key, out _);
                }
            }
        }
    }

    public string GetCacheTableNamePrefix(long? modelId = null, string hashValue = null)
    {
        var prefix = core.GetTypedDatabaseObjectNamePrefix("cache");
        if (modelId != null)
        {
            return hashValue != null ? $"{prefix}_{modelId}_{hashValue}" : $"{prefix}_{modelId}_";
        }
        return prefix + "_";
    }
    
    public void ClearCache()
    {
        // _modelLocks is kept, so locks held by running requests keep working; tables in the data
        // source are not dropped.
        _cacheTables.Clear();
        _initializedModels.Clear();
    }
    
    public string[] GetCacheConfigurations(long? modelId)
    {
        return _cacheTables.Select(ct =>
                {
                    var debugCt = ct.Value.Value as DebugCacheTableContainer;
                    if (modelId.HasValue)
                    {
                        int idx = ct.Key.IndexOf("_", StringComparison.InvariantCultureIgnoreCase);
                        if (idx == -1)
                        {
                            return null;
                        }
                        // Throws on keys whose part before the first underscore is not a number.
                        long modelKeyPrefix = Convert.ToInt64(ct.Key.Substring(0, idx));
                        if (modelKeyPrefix != modelId)
                        {
                            return null;
                        }
                    }
                    // Non-debug containers give an empty part after the ";". Reading Value may
                    // build pending lazies.
                    return ct.Key + ";" + debugCt?.GetDebugConfigurationString();
                })
                .Where(str => str != null)
                .OrderBy(str => str)
                .ToArray();
    }

    /// <summary>
    /// Captures all parameters required to generate a specific cached filtered data table.
    /// </summary>
    private class FilterDetails(
        ModelCalculationContext context,
        SelectionConfiguration filterConfiguration,
        string hashValue,
        DataTable sourceEventsDataTable,
        DataTable casesDataTable,
        DistributedSqlConnection connection,
        IDictionary<ColumnRole, string> eventColumnRoleMappings,
        IDictionary<ColumnRole, string> caseColumnRoleMappings,
        SqlDataFrame customDataDf
        )
    {
        /// <summary>
        /// Generates filtered event data and cache table name suffix for a specific model and filter configuration.
        /// </summary>
        /// <param name="cacheTableName"></param>
        /// <param name="allowNewCacheTableCreation"></param>
        /// <param name="restoreDataFrameForExistingTable"></param>
        /// <param name="redirectedContainer"></param>
        /// <returns></returns>
        /// <exception cref="CalculationException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        private SqlDataFrame DataGenerator(string cacheTableName, bool allowNewCacheTableCreation, bool restoreDataFrameForExistingTable, out CacheTableContainer redirectedContainer)
        {
            redirectedContainer = null;
            string verb = restoreDataFrameForExistingTable ? "Restoring" : "Generating";
            SqlDataFrame casesDataDf = null;
            // Despite its name this holds a data frame, not a task.
            SqlDataFrame eventsDfTask = null;
            string sourceEventsExpression = null;
            var filterConfigurationCopy = filterConfiguration;
            bool applyDiscreteFilterRules = true;
            var core = context.Core;
            var logger = core.ModelFilterCache._logger;
            CoreObject.Model model = context.Model;
            bool isOcelModel = model.IsOcelModel;

            ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes;

            List<string> columnNames;
            if (customDataDf == null)
            {
                if (isOcelModel)
                {
                    casesDataDf = OcelGetCasesDataForObjectType(context, filterConfiguration);
                    eventsDfTask = context.OcelApplyPerspective(filterConfiguration, connection.SupportsVariantColumnDataType, out bool earlyReturn);
                    // OCEL Cases tables with discrete rules are generated on demand; everything
                    // else is marked for forced generation.
                    eventsDfTask.ForceCacheTableGeneration = filterConfiguration.CacheTableType != CacheTableType.CaseData || !(filterConfiguration.OcelItems?.Count > 0);
                    // When applying the perspective returns early, the frame is returned without
                    // the column types, filters or logging below.
                    if (earlyReturn)
                    {
                        return eventsDfTask;
                    }
                }
                else
                {
                    // Generate cached filtered data
                    eventsDfTask = (SqlDataFrame) sourceEventsDataTable.GetDataTableContents(core, true);
                    // Needed to align the column role mappings (XCase)Identity -> CaseId with the ones used by sourceEventsDataTable, prior to applying the table cache filter rules (XLOG attributes: CaseIdCol used for this).
                    eventsDfTask.ColumnRoleMappings = new Dictionary<ColumnRole, string>(eventColumnRoleMappings);
                    var namingConvention = sourceEventsDataTable.GetDataSourceObjectType(core);
                    if (namingConvention == DataSourceObjectTypeType.EventLog)
                    {
                        // Before applying column-name filters, let us check for compatibility with the previous step, then generate a cache table restricted to just this data source table, as concurrent writes and reads otherwise adds unnecessary complexities to the process
                        // Generally, we can only assume the model's data as applied up to that data source table, unless there is no data but the defaults, that have the same shape.
                        bool sourceEventsColumnRoleMappingIsDefault = UseDefaultMappings(sourceEventsDataTable.ColumnRoleMappings, eventColumnRoleMappings);
                        // UseDefaultMappings(caseDataTable... ensures that the cache table will be use in the future only for calculations against filtered data with the particular case mapping.
                        bool casesDataTableColumnRoleMappingIsDefault = casesDataTable == null || UseDefaultMappings(casesDataTable.ColumnRoleMappings, caseColumnRoleMappings);
                        // The unfiltered table under the source's own mappings is prepared first,
                        // blocking, so later filtered tables with other mappings can build on a
                        // shared base; with no filter and default mappings this request is itself
                        // that base and no recursion happens.
                        if (filterConfiguration != null || !sourceEventsColumnRoleMappingIsDefault || !casesDataTableColumnRoleMappingIsDefault)
                        {
                            // We need to prepare the cache table with the source data table's natural data to ensure that the name-filtered filtered version of it can be reused in the future (probably solving the problem of reusing previously generated cache-tables of unfiltered column names) (there can be null filter configurations with non-default events data table column mappings which may create unforeseen partial configurations in the future)
                            eventsDfTask = core.ModelFilterCache.PrepareCacheTable(context, sourceEventsDataTable, null, null, sourceEventsDataTable.ColumnRoleMappings, casesDataTable?.ColumnRoleMappings, allowNewCacheTableCreation, true, eventsDfTask);
                        }
                    }
                    casesDataDf = (SqlDataFrame)casesDataTable?.GetDataTableContents(core, true);
                    if (casesDataDf != null && caseColumnRoleMappings != null)
                    {
                        // Needed to align the column role mappings (XCase)Identity -> CaseId with the ones used by casesDataTable, prior to applying the table cache filter rules (XLOG attributes: CaseIdCol used for this).
                        casesDataDf.ColumnRoleMappings = new Dictionary<ColumnRole, string>(caseColumnRoleMappings);
                    }
                }
                SqlDataFrame eventsDf = eventsDfTask;
                columnTypes = core.ModelFilterCache.GetCacheColumnTypes(model, sourceEventsDataTable, eventsDf, filterConfiguration?.Items);
                eventsDf.ColumnTypes = columnTypes;

                if (filterConfiguration?.Items is { Count: > 0 })
                {
                    // Filtered frames never force generation; they are created only when creation
                    // is allowed.
                    eventsDf.ForceCacheTableGeneration = false;
                    // > Analyze which cached filter time interval matches the chosen filter rules the best
                    core.ModelFilterCache.GetCompatibleCacheTableSource(context, hashValue, sourceEventsDataTable, eventsDf, casesDataTable, filterConfiguration,
                        eventColumnRoleMappings, caseColumnRoleMappings, allowNewCacheTableCreation,
                        out filterConfigurationCopy, out eventsDf, out sourceEventsExpression, out redirectedContainer);
                    if (redirectedContainer != null)
                    {
                        // When the found table has another name the caller uses
                        // redirectedContainer and ignores the null frame; when it is this very
                        // table the frame is built normally.
                        if (!string.Equals(cacheTableName, redirectedContainer.CacheTable.CacheTableName))
                        {
                            // The request is served by another existing cache table, which the caller uses instead.
                            return null;
                        }
                    }
                    // Filtering goes through the compatible-table path, so discrete rules are not
                    // applied again and the result can be cut to key columns below.
                    applyDiscreteFilterRules = false;
                }
                eventsDfTask = eventsDf;
            }
            else
            {
                columnTypes = customDataDf.ColumnTypes;
            }

            // Ensure that column names are in a determinate order
            columnNames = columnTypes.Select(col => col.Key).OrderBy(col => col).ToList();

            if (customDataDf != null)
            {
                string type = isOcelModel ? "OCEL" : "event";
                logger.WriteLogEntry($"{verb} cached {type} data table having hash value {hashValue} with {columnNames.Count} columns: {string.Join(", ", columnNames)}.", ErrorCode.Information);
                // Custom data is returned unfiltered, so filterConfiguration has no effect in this
                // path.
                return customDataDf;
            }

            // Generate parameters for cached table
            var modelIdExpression = $"let {ExpressionBuilder.MODEL_VARIABLE_NAME} = ModelById({model.Id});\r\n{{0}}";
            var resultEventsDf = filterConfigurationCopy?.Items == null ?
                eventsDfTask :
                (SqlDataFrame)ExpressionBuilder.ApplyFilter(
                    filterConfigurationCopy, context, 
                    eventsDfTask, casesDataDf,
                    modelIdExpression,
                    true, sourceEventsExpression, 
                    sourceEventsDataTable, casesDataTable,
                    isOcelModel
                );

            // ApplyFilter returns a new frame, so the forcing flag is carried over explicitly.
            resultEventsDf.ForceCacheTableGeneration = eventsDfTask.ForceCacheTableGeneration;

            // Optimization for performance
            if (!applyDiscreteFilterRules && core.CacheOnlyPrimaryKeysForFilters)
            {
                resultEventsDf = resultEventsDf.SelectColumns(columnTypes.Select(col => col.Key), false);
            }

            bool UseDefaultMappings(IDictionary<ColumnRole, string> dataTableMappings, IDictionary<ColumnRole, string> customMappings)
            {
                // No custom mappings means the data table's own mappings apply, which counts as
                // default.
                if (customMappings == null)
                {
                    return true;
                }
                if (dataTableMappings == null) {
                    return false;
                }
                if (dataTableMappings.Count != customMappings.Count)
                {
                    return false;
                }
                foreach (var (columnRole, columnName) in dataTableMappings)
                {
                    if (!customMappings.TryGetValue(columnRole, out var customColumnName) || !string.Equals(columnName, customColumnName, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                return true;
            }
            
            resultEventsDf.ColumnTypes = columnTypes;
            logger.WriteLogEntry($"{verb} cached event data table having hash value {hashValue} with {columnNames.Count} columns: {string.Join(", ", columnNames)}.", ErrorCode.Information);
            return resultEventsDf;
        }
        
        /// <summary>
        /// Creates an empty lazy container that is only filled once it is accessed.
        /// </summary>
        /// <param name="allowNewCacheTableCreation"></param>
        /// <param name="blockUntilCacheTableCreated"></param>
        /// <returns></returns>
        public AtomicLazy<CacheTableContainer> CreateLazy(bool allowNewCacheTableCreation, bool blockUntilCacheTableCreated)
        {
            return new AtomicLazy<CacheTableContainer>(() =>
            {
                var core = context.Core;
                var model = context.Model;
                // Try to find an actual filter or an existing cached filter time table that matches
                var cacheTableName = core.ModelFilterCache.GetCacheTableNamePrefix(model.Id, hashValue);
                
                // This first call to DataGenerator handles the generation of the DataFrame and, in the case of a cached table found, which cache table to use instead (CacheTableContainer)
                var df = DataGenerator(cacheTableName, allowNewCacheTableCreation, false, out CacheTableContainer redirectedContainer);
                if (redirectedContainer != null)
                {
                    // The lazy resolves to the other request's container, so this key and the
                    // found one share one table.
                    return redirectedContainer;
                }
                // The table is named after this request's hash even when it was built on top of a
                // partial table.
                var dataSourceTableRef = sourceEventsDataTable.GetDataSourceTableReference(core, connection.GetDatabaseTableNamePrefix(), cacheTableName);
                var scriptTemplate = df.GenerateScriptTemplate();
                var modelFilterCache = core.ModelFilterCache;
                var createNewCacheTableContainer = DebugCacheTableContainer.Enabled
                    ? new DebugCacheTableContainer(new CachedDataFrame(dataSourceTableRef, scriptTemplate, df, modelFilterCache), $"{filterConfiguration?.DebugType};{filterConfiguration?.JsonSerializeAlphabetically()};{eventColumnRoleMappings.ToJson()}")
                    : new CacheTableContainer(new CachedDataFrame(dataSourceTableRef, scriptTemplate, df, modelFilterCache));
                // Without blocking, generation is left to GetDataFrame or to TryRestoreCacheTable
                // when a node finds the table missing.
                if ((allowNewCacheTableCreation || df.ForceCacheTableGeneration) && blockUntilCacheTableCreated)
                {
                    // Also generate the cache table if it was new or really destroyed SQL tables, not only elaborated lazies with actual cache tables to reuse everywhere
                    createNewCacheTableContainer.GenerateCacheTable(core, connection, model.Id, hashValue, true, true);
                }
                return createNewCacheTableContainer;
            });
        }

        /// <summary>
        /// Gets the cached data frame for the container, generating it if necessary.
        /// </summary>
        public SqlDataFrame GetDataFrame(CacheTableContainer container, bool allowNewCacheTableCreation, bool blockUntilCacheTableCreated)
        {
            var core = context.Core;
            ICacheTable cacheTable = container.CacheTable;
            // A placeholder from the data source is rebuilt with its query only on first use; the
            // table already exists, so it is marked generated and not recreated.
            if (cacheTable is DataSourceTable)
            {
                var df = DataGenerator(cacheTable.CacheTableName, allowNewCacheTableCreation, true, out CacheTableContainer redirectedContainer);
                if (redirectedContainer != null)
                {
                    // Recursion ends because a redirected container holds a table the caller had
                    // already registered.
                    return GetDataFrame(redirectedContainer, allowNewCacheTableCreation, blockUntilCacheTableCreated);
                }
                var dataSourceTableRef = sourceEventsDataTable.GetDataSourceTableReference(core, connection.GetDatabaseTableNamePrefix(), cacheTable.CacheTableName);
                var scriptTemplate = df.GenerateScriptTemplate();
                container.SetCacheTable(new CachedDataFrame(dataSourceTableRef, scriptTemplate, df, core.ModelFilterCache), true);
            }
            // Checks the flag of the table read before any replacement above, so a just-marked
            // placeholder is not generated again.
            if ((allowNewCacheTableCreation || cacheTable.ForceCacheTableGeneration) && blockUntilCacheTableCreated)
            {
                // Also generate the cache table if it is being created or if it really was destroyed for the first time/needs to be reopened when loaded onto particular nodes.
                container.GenerateCacheTable(core, connection, context.Model.Id, hashValue, false, true);
            }
            var isOcelModel = context.Model.IsOcelModel;
            // Column types come from the container; a placeholder with no query would pass null.
            return container.CacheTable.GetOrCreateDataFrame((cacheTableName, columnTypes) => sourceEventsDataTable.GetCacheTableSqlDataFrame(core, eventColumnRoleMappings, cacheTableName, isOcelModel, columnTypes, false));
        }
    }
}

/// <summary>
/// Every subset of a sequence, the empty one included, each keeping the sequence's order.
/// </summary>
internal static class SubSetExtensions
{
    public static IEnumerable<List<T>> SubSetsOf<T>(this IList<T> items)
    {
        for (long mask = 0; mask < 1L << items.Count; mask++)
            yield return items.Where((_, index) => (mask & (1L << index)) != 0).ToList();
    }
}
