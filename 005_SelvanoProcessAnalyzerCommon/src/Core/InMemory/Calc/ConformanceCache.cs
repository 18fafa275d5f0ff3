/*
 * Caches conformance analysis results per event log and design model, so each variation's result
 * is computed at most once. An outer cache entry, keyed by model id, event log id, parameters and
 * model hash, holds a dictionary from variation to a lazily run analysis.
 * ClearModelConformanceCache drops every entry of one model by matching the key prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    public static class ConformanceCache
    {
        class ConformanceForEventLog
        {
            /// <summary>
            /// Lazy makes concurrent GetOrAdd calls for the same variation share one value: only
            /// the Lazy stored by the dictionary is evaluated, so the analysis runs once.
            /// </summary>
            private ConcurrentDictionary<IVariation, Lazy<object>> _conformanceAnalysis = new ConcurrentDictionary<IVariation, Lazy<object>>();

            public object GetOrAddConformanceAnalysis(IVariation variation, Func<object> analysisFunc) =>
                _conformanceAnalysis.GetOrAdd(variation, (_) => new Lazy<object>(analysisFunc)).Value;
        }

        private static string GetEventLogKey(DesignModel dm, string parametersString, EventLog eventLog) =>
            $"Conformance_{eventLog.ModelId}_{eventLog.Id:N}-{parametersString}-{dm.ModelXmlStringHashCodeString}";

        private static ConformanceForEventLog EnsureConformanceForEventLogExists(this global::Selvano.Utils.Cache cache, DesignModel dm, string parameters, IVariation variation)
        {
            var key = GetEventLogKey(dm, parameters, variation.EventLogInstance);

            var value = cache.GetIfAvailable<ConformanceForEventLog>(key);

            if (value == null)
            {
                value = new ConformanceForEventLog();
                // The per-event-log holder expires after 30 minutes, taking all its variation
                // results with it.
                cache.SetValue(key, value, TimeSpan.FromMinutes(30));
            }

            return value;
        }

        public static object GetOrAddConformanceAnalysis(this global::Selvano.Utils.Cache cache, DesignModel dm, string parameters, IVariation variation, Func<object> analysisFunc) => 
            cache.EnsureConformanceForEventLogExists(dm, parameters, variation).GetOrAddConformanceAnalysis(variation, analysisFunc);

        public static void ClearModelConformanceCache(this global::Selvano.Utils.Cache cache, long modelId)
        {
            // The "(_|$)" suffix keeps model 12 from also matching keys of model 123, because the
            // id must be followed by an underscore or the end of the key.
            var regexpForFindingConformanceResults = new Regex($"^Conformance_{modelId}(_|$)");
            cache.RemoveCachedDataMatchingRegexp(regexpForFindingConformanceResults);
        }
    }
}
