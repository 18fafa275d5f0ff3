/*
 * Keeps a shared key-value cache and decides, for each category of cached data, the eviction
 * priority and sliding expiration that entries get before handing reads and writes to the
 * underlying cache. The constructor reads application settings once to fill the per-category
 * expirations and the set of categories kept at never-remove priority. Keys are
 * underscore-separated strings that start with a category prefix followed by ids. The removal and
 * counting methods rely on that layout, matching keys with anchored regular expressions. Dropping
 * a model's data also clears its conformance cache and notifies the model manager.
 */
using Microsoft.Extensions.Caching.Memory;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.Properties;

namespace Selvano.ProcessAnalyzer.Common.Core
{
    public class CoreCache
    {
        /// <summary>
        /// Declaration order matters: the expiration lookup treats any value up to and including
        /// Users as defined, so Users must stay last.
        /// </summary>
        public enum CacheTypes
        {
            Models,
            Filters,
            AnalysisResults,
            ScriptResults,
            DataTables,
            CalculationSession,
            Users
        };

        public readonly Selvano.Utils.Cache Cache = new Selvano.Utils.Cache();

        private readonly InMemoryCore _inMemoryCore;

        /// <summary>
        /// Categories whose entries get CacheItemPriority.NeverRemove; filled from the
        /// PreserveInCacheInMemoryShortage setting.
        /// </summary>
        private HashSet<CacheTypes> _preservedCacheTypes;

        /// <summary>
        /// Sliding expiration for each category, taken from settings. The test hook can replace
        /// single entries.
        /// </summary>
        private Dictionary<CacheTypes, TimeSpan> _defaultExpirationTime;

        /// <summary>
        /// Both lookups must be filled here, before any priority or expiration is computed, since
        /// both are read unguarded there.
        /// </summary>
        public CoreCache(InMemoryCore inMemoryCore)
        {
            _inMemoryCore = inMemoryCore;
            InitializePreservedCacheTypes();
            InitializeDefaultExpirationTime();
        }

        // used by unit testing
        public void ModifyExpirationTimeForTesting(CacheTypes cacheType, TimeSpan timeSpan)
        {
            // Indexer assignment replaces the category's existing expiration, or adds one if it is
            // missing.
            _defaultExpirationTime[cacheType] = timeSpan;
        }

        /// <summary>
        /// Priority is NeverRemove for Models during startup loading, whatever the setting says,
        /// and for any preserved category; otherwise it is Normal. For Filters, a model's
        /// DropUnusedFiltersAfter overrides the default: 10 minutes gives 10 minutes, while zero or
        /// an absent value falls back to the settings default.
        /// </summary>
        public CacheItemPriority GetCachePriorityAndExpirationTime(CacheTypes cacheType, Model modelInformation, bool startupModelLoading, out TimeSpan slidingExpiration)
        {
            var cachePriority = (startupModelLoading && cacheType == CacheTypes.Models) || _preservedCacheTypes.Contains(cacheType) ?
                CacheItemPriority.NeverRemove : CacheItemPriority.Normal;

            TimeSpan? timeSpanFromModelSettings = null;

            if (cacheType == CacheTypes.Filters)
            {
                // Yields null when the model, its configuration or its cache usage is missing.
                var timeSpanSetupFromModel = modelInformation?.Configuration?.CacheUsage?.DropUnusedFiltersAfter;
                if (timeSpanSetupFromModel is not null)
                    timeSpanFromModelSettings = timeSpanSetupFromModel == TimeSpan.Zero ? _defaultExpirationTime[cacheType] : timeSpanSetupFromModel;
            }

            if (timeSpanFromModelSettings is not null)
                slidingExpiration = timeSpanFromModelSettings.Value;
            else if (cacheType <= CacheTypes.Users)
                slidingExpiration = _defaultExpirationTime[cacheType];
            else
                slidingExpiration = new TimeSpan(0, 30, 0);

            return cachePriority;
        }

        private void InitializePreservedCacheTypes()
        {
            _preservedCacheTypes = new HashSet<CacheTypes>();
            // When the setting is null or empty, only Models are preserved.
            var words = Selvano.ProcessAnalyzer.Common.Properties.Settings.Default.PreserveInCacheInMemoryShortage?.ToLower();

            if (string.IsNullOrEmpty(words))
            {
                // Models should default to never expire and stay until memory shortage
                _preservedCacheTypes.Add(CacheTypes.Models);
            }
            else
            {
                // get preserved cache types based on given words in setting
                var allTypes = new List<CacheTypes>() { CacheTypes.Models, CacheTypes.Filters, CacheTypes.AnalysisResults, CacheTypes.ScriptResults, CacheTypes.DataTables, CacheTypes.CalculationSession };
                // Words are matched against lowercased category names exactly, without trimming,
                // so "models,filters" matches both but "models, filters" matches only Models.
                // Unknown words are ignored, and Users is absent from the candidate list, so it
                // can never be preserved.
                var selectedWords = words.Split(',');
                foreach (var t in allTypes)
                {
                    if (selectedWords.Contains(t.ToString().ToLower()))
                        _preservedCacheTypes.Add(t);
                }
            }

            Log.WriteLogEntry($"Cache initialized. Preserved CacheTypes: {string.Join(", ", _preservedCacheTypes)}", ErrorCode.NormalOperation, null, nameof(InitializePreservedCacheTypes));
        }

        private void InitializeDefaultExpirationTime()
        {
            _defaultExpirationTime = new Dictionary<CacheTypes, TimeSpan>()
            {
                { CacheTypes.Models, Settings.Default.DropUnusedModelsAfter },
                { CacheTypes.Filters, Settings.Default.DropUnusedFiltersAfter },
                { CacheTypes.AnalysisResults, Settings.Default.DropUnusedAnalysisResultsAfter },
                { CacheTypes.ScriptResults, Settings.Default.DropUnusedScriptResultsAfter },
                { CacheTypes.DataTables, Settings.Default.DropUnusedDataTablesAfter },
                { CacheTypes.CalculationSession, Settings.Default.DropUnusedCalculationSessionsAfter },
                { CacheTypes.Users, Settings.Default.DropCachedUsersAfter },
            };
        }

        internal void RemoveCachedDataForView(long id)
        {
            // Matches keys of the form prefix_<number>_<id>, followed by an underscore or the end
            // of the key. For id 42 it matches "AnalysisResult_7_42" and "EventLog_7_42_x" but not
            // "EventLog_7_420"; the trailing group stops longer ids from matching.
            var regExp = new Regex("^(AnalysisResult|EventLog|SelectionEventLog)_[0-9]+_" + id + "(_|$)");
            Cache.RemoveCachedDataMatchingRegexp(regExp);
        }

        internal void RemoveCachedDataForModel(long modelId, bool caseAttributesChanged = false, bool dropModelEventLogAndMetaData = true)
        {
            // Because the pattern is anchored, "EventLog" does not match "ModelEventLog_…" keys.
            // Those are removed only when dropModelEventLogAndMetaData is true, so passing false
            // keeps the loaded model event log while dropping everything derived from it.
            var regExp = new Regex("^(AnalysisResult|EventLog|" + (dropModelEventLogAndMetaData ? "ModelEventLog|" : "") + "SelectionEventLog|CaseAttributeValues|EventAttributeValues)_" + modelId + "(_|$)");
            Cache.RemoveCachedDataMatchingRegexp(regExp);
            // After the keyed entries are gone, the model's conformance entries are cleared and
            // the model manager is told that metadata changed.
            ConformanceCache.ClearModelConformanceCache(Cache, modelId);

            _inMemoryCore.ModelManager.OnModelMetadataChanged(modelId);
        }

        internal void RemoveCachedStreamObject(string sessionId, string streamId)
        {
            // Matches the key built by GetScriptResultsCacheKey, plus any key that extends it with
            // a further underscore part.
            var regExp = new Regex($"^RunScriptResults_{sessionId}_{streamId}(_|$)");
            Cache.RemoveCachedDataMatchingRegexp(regExp);
        }

        internal void RemoveCachedUsers()
        {
            // Removes every user entry, whatever follows the prefix.
            var regExp = new Regex("^Users_");
            Cache.RemoveCachedDataMatchingRegexp(regExp);
        }

        internal void RemoveCachedDataForSession(string sessionId)
        {
            var regexp = new Regex("^(RunScriptResults|CalculationSession)_" + sessionId + "(_|$)");
            Cache.RemoveCachedDataMatchingRegexp(regexp);
        }

        public void RemoveCachedDataForSessions(IEnumerable<string> sessionIds)
        {
            // The ids become a regex alternation: for ids "a" and "b" the pattern is
            // "^(RunScriptResults|CalculationSession)_(a|b)(_|$)", so one pass over the cache
            // removes the entries of all listed sessions.
            var regexpParam = string.Join("|", sessionIds);
            var regexp = new Regex("^(RunScriptResults|CalculationSession)_(" + regexpParam + ")(_|$)");
            Cache.RemoveCachedDataMatchingRegexp(regexp);
        }


        internal void RemoveCachedDataTables(long dataTableId)
        {
            // Builds the prefix with the same key builder used for storing, so the two cannot
            // drift apart.
            var regexp = new Regex("^" + ProcessAnalyzer.Common.Core.CoreCache.GetDataTableCacheKey(dataTableId));
            Cache.RemoveCachedDataMatchingRegexp(regexp);
        }

        public bool HasCachedModelEventLog(long modelId)
        {
            var count = GetCountForRegexp(modelId, "ModelEventLog");
            return count > 0;
        }

        private int GetCountForRegexp(long modelId, string typeStr)
        {
            // The anchor and trailing group make "EventLog" count only EventLog_<modelId> keys,
            // not ModelEventLog or SelectionEventLog keys and not those of longer model ids.
            var regexp = new Regex($"^{typeStr}_{modelId}(_|$)");
            return Cache.CountCachedDataMatchingRegexp(regexp);
        }

        /// <summary>
        /// With a model id, the result holds that model's total entry count and its model event log
        /// count. Global counts are still computed, and logged when requested, but they are
        /// returned only when modelId is null.
        /// </summary>
        internal CacheStatus GetCacheStatusReport(long? modelId, bool writeStatusToLog)
        {
            CacheStatus returnValue = null;
            if (modelId != null)
            {
                var analysisResults = GetCountForRegexp(modelId.Value, "AnalysisResult");
                var eventLogs = GetCountForRegexp(modelId.Value, "EventLog");
                var modelEventLogs = GetCountForRegexp(modelId.Value, "ModelEventLog");
                var selectionEventLogs = GetCountForRegexp(modelId.Value, "SelectionEventLog");
                var caseAttributeValues = GetCountForRegexp(modelId.Value, "CaseAttributeValues");
                var eventAttributeValues = GetCountForRegexp(modelId.Value, "EventAttributeValues");
                // The prefixes are mutually exclusive under anchoring, so no entry is counted
                // twice in this sum.
                var totalCountModelcache = analysisResults + eventLogs + modelEventLogs + selectionEventLogs + caseAttributeValues + eventAttributeValues;
                if (writeStatusToLog)
                {
                    ProgressHelper.AddMessage($"GetCacheStatus for model {modelId}: # Model event logs: {modelEventLogs}, # Event logs: {eventLogs}, # Selection event logs: {selectionEventLogs}, # Analysis: {analysisResults}, # Event attribute values: {eventAttributeValues}, # Case attribute values: {caseAttributeValues}", ErrorCode.NormalOperation, nameof(GetCacheStatusReport));
                }
                returnValue = new CacheStatus(totalCountModelcache, modelEventLogs);
            }

            // Counts every key of a category across all models and sessions, using only the prefix
            // and underscore.
            int GetCountForRegexpAll(string typeStr)
            {
                var regexp = new Regex($"^{typeStr}_");
                return Cache.CountCachedDataMatchingRegexp(regexp);
            }

            var analysisResultsGlobal = GetCountForRegexpAll("AnalysisResult");
            var eventLogsGlobal = GetCountForRegexpAll("EventLog");
            var modelEventLogsGlobal = GetCountForRegexpAll("ModelEventLog");
            var selectionEventLogsGlobal = GetCountForRegexpAll("SelectionEventLog");
            var caseAttributeValuesGlobal = GetCountForRegexpAll("CaseAttributeValues");
            var eventAttributeValuesGlobal = GetCountForRegexpAll("EventAttributeValues");
            var dataTablesGlobal = GetCountForRegexpAll("DataTable");
            var scriptResultsGlobal = GetCountForRegexpAll("RunScriptResults");
            var calculationSessionsGlobal = GetCountForRegexpAll("CalculationSession");
            var totalCountGlobal = analysisResultsGlobal + eventLogsGlobal + modelEventLogsGlobal + selectionEventLogsGlobal + caseAttributeValuesGlobal + eventAttributeValuesGlobal + dataTablesGlobal + scriptResultsGlobal + calculationSessionsGlobal;
            if (writeStatusToLog)
            {
                ProgressHelper.AddMessage($"Global GetCacheStatus: # Model event logs: {modelEventLogsGlobal}, # Event logs: {eventLogsGlobal}, # Selection event logs: {selectionEventLogsGlobal}, # Analysis: {analysisResultsGlobal}, # Event attribute values: {eventAttributeValuesGlobal}, # Case attribute values: {caseAttributeValuesGlobal}, # Data tables: {dataTablesGlobal}, # Script results: {scriptResultsGlobal}, # Calculation sessions: {calculationSessionsGlobal}", ErrorCode.NormalOperation, nameof(GetCacheStatusReport));
            }
            if (modelId == null)
                returnValue = new CacheStatus(totalCountGlobal, modelEventLogsGlobal);

            return returnValue;
        }

        /// <summary>
        /// Passes blockIfLoading through to the underlying cache unchanged.
        /// </summary>
        internal T CacheGetIfAvailable<T>(string cacheKey, bool blockIfLoading = true) where T : class
        {
            return Cache.GetIfAvailable<T>(cacheKey, blockIfLoading);
        }

        internal void CacheTouch<T>(string cacheKey)
        {
            Cache.Touch<T>(cacheKey);
        }

        internal void ClearInMemoryCache(bool clearAll = true)
        {
            if (clearAll)
            {
                Cache.ClearInMemoryCache(true);
            }
            else
            {
                // The negative lookahead matches every key that does not start with
                // "ModelEventLog_". For example, "EventLog_1_2_x" is removed and "ModelEventLog_3"
                // is kept, so loaded models survive a partial clear.
                var regexp = new Regex(@"^(?!(ModelEventLog_)).*");
                Cache.RemoveCachedDataMatchingRegexp(regexp);
            }

        }

        internal IEnumerable<string> GetCachedKeys()
        {
            return Cache.GetCachedKeys();
        }

        /// <summary>
        /// Model 3 with no suffix gives "ModelEventLog_3"; with suffix "s" it gives
        /// "ModelEventLog_3_s". The model removal and count patterns match both forms.
        /// </summary>
        internal static string GetModelEventLogCacheKey(long modelId, string eventLogKeySuffix = null)
        {
            if (string.IsNullOrEmpty(eventLogKeySuffix))
            {
                return $"ModelEventLog_{modelId}";
            }
            return $"ModelEventLog_{modelId}_{eventLogKeySuffix}";
        }

        /// <summary>
        /// Without a filter, the key is the model event log key. Unfiltered logs therefore fall
        /// under the ModelEventLog prefix and its removal rules, not under EventLog.
        /// </summary>
        internal static string GetEventLogCacheKey(long modelId, long? filterId, string eventLogKeySuffix)
        {
            if (filterId is null)
            {
                return GetModelEventLogCacheKey(modelId, eventLogKeySuffix);
            }
            return $"EventLog_{modelId}_{filterId.Value}_{eventLogKeySuffix}";
        }

        internal static string GetAttributeValueCacheKey(ExtraAttributeType attributeType, long modelId, long selectedAttributeTypeId, Guid eventLogId, string eventLogKeySuffix)
        {
            // Any attribute type other than Event produces the "Case" prefix. This yields
            // "EventAttributeValues_…" or "CaseAttributeValues_…", the prefixes that model removal
            // and the status report look for.
            var cachePreAttributeType = attributeType == ExtraAttributeType.Event ? "Event" : "Case";
            return $"{cachePreAttributeType}AttributeValues_{modelId}_{selectedAttributeTypeId}_{eventLogId}_{eventLogKeySuffix}";
        }

        internal static string GetScriptResultsCacheKey(string sessionId, string streamId)
        {
            // Layout RunScriptResults_<session>_<stream> lines up with the session-wide and
            // stream-specific removal patterns.
            return "RunScriptResults_" + sessionId + "_" + streamId;
        }

        internal static string GetCalculationSessionCacheKey(string sessionId, string sessionName)
        {
            // The CalculationSession_<session> prefix lets session removal drop every named
            // calculation session at once.
            return "CalculationSession_" + sessionId + "_" + sessionName;
        }

        internal static string GetDataTableCacheKey(long dataTableId)
        {
            return $"DataTable_{dataTableId}";
        }



        /// <summary>
        /// Computes priority and sliding expiration for the category, then hands the key, loader,
        /// expiration and priority to the underlying cache.
        /// </summary>
        internal T CacheGet<T>(CacheTypes cacheType, string cacheKey, Func<T> getDataFunc, Model modelInformation = null, bool startupModelLoading = false) where T : class
        {
            var cachePriority = GetCachePriorityAndExpirationTime(cacheType, modelInformation, startupModelLoading, out var expirationTimeSpan);

            return Cache.Get<T>(cacheKey, getDataFunc, expirationTimeSpan, cachePriority);
        }

        internal void CacheSet<T>(CacheTypes cacheType, string cacheKey, T val, Model modelInformation = null)
        {
            // Startup loading is always passed as false here, so a stored model gets NeverRemove
            // only if Models is among the preserved categories.
            var cachePriority = GetCachePriorityAndExpirationTime(cacheType, modelInformation, false, out var expirationTimeSpan);
            Log.WriteLogEntry($"Set cache {cacheType} {cachePriority} {expirationTimeSpan} {cacheKey}", ErrorCode.Debug, null, nameof(CacheSet));
            Cache.SetValue<T>(cacheKey, val, expirationTimeSpan, cachePriority);
        }

        internal bool CacheIsLoadingObjectWithKey<T>(string cacheKey) where T : class
        {
            return Cache.CacheIsLoadingObjectWithKey<T>(cacheKey);
        }

        public void Trim(bool expiredOnly)
        {
            Cache.Trim(expiredOnly);
        }

        public void RemoveCachedItem(string cacheKey)
        {
            Cache.RemoveCachedItem(cacheKey);
        }
    }
}
