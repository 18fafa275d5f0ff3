using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Diagnostics.Metrics;

namespace Selvano.Utils.Instrumentation.CacheTables
{
    public static class CacheTablesInstrumentation
    {
        public static readonly CacheTablesCreatedCounter Created = CacheTablesInstrumentationFactory.CreateCacheTablesCreated(Instrumentation.AppMeter);

        public static readonly CacheTablesDeletedCounter Deleted = CacheTablesInstrumentationFactory.CreateCacheTablesDeleted(Instrumentation.AppMeter);

        public static readonly CacheTableRestorationAttemptsCounter RestorationAttempts = CacheTablesInstrumentationFactory.CreateCacheTableRestorationAttempts(Instrumentation.AppMeter);

        public static readonly CacheTableRestorationSuccessCounter RestorationSuccess = CacheTablesInstrumentationFactory.CreateCacheTableRestorationSuccess(Instrumentation.AppMeter);
    }
    
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public static class CacheTablesInstrumentationFactory
    {
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTablesCreatedCounter CreateCacheTablesCreated(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateCacheTablesCreatedCounter(meter);
        }

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTablesDeletedCounter CreateCacheTablesDeleted(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateCacheTablesDeletedCounter(meter);
        }

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTableRestorationAttemptsCounter CreateCacheTableRestorationAttempts(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateCacheTableRestorationAttemptsCounter(meter);
        }

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTableRestorationSuccessCounter CreateCacheTableRestorationSuccess(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateCacheTableRestorationSuccessCounter(meter);
        }
    }
    
    /// <summary>
    /// Identifies one dimension.
    /// </summary>
    public readonly struct CacheTableTags
    {
        public CacheTableTags(string sqlDialect, string cacheTable)
        {
            this.SqlDialect = sqlDialect;
            this.CacheTable = cacheTable;
        }
        [TagName("sql_dialect")]
        public string SqlDialect { get; init; }

        [TagName("cache_table")]
        public string CacheTable { get; init; }
    }

    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    internal static class GeneratedInstrumentsFactory
    {
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTablesCreatedCounter CreateCacheTablesCreatedCounter(Meter meter)
        {
            return _cacheTablesCreatedCounterInstruments.GetOrAdd(meter, _meter => new CacheTablesCreatedCounter(_meter.CreateCounter<long>("cache_tables_created")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, CacheTablesCreatedCounter> _cacheTablesCreatedCounterInstruments = new ConcurrentDictionary<Meter, CacheTablesCreatedCounter>();

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTablesDeletedCounter CreateCacheTablesDeletedCounter(Meter meter)
        {
            return _cacheTablesDeletedCounterInstruments.GetOrAdd(meter, _meter => new CacheTablesDeletedCounter(_meter.CreateCounter<long>("cache_tables_deleted")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, CacheTablesDeletedCounter> _cacheTablesDeletedCounterInstruments = new ConcurrentDictionary<Meter, CacheTablesDeletedCounter>();

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTableRestorationAttemptsCounter CreateCacheTableRestorationAttemptsCounter(Meter meter)
        {
            return _cacheTableRestorationAttemptsCounterInstruments.GetOrAdd(meter, _meter => new CacheTableRestorationAttemptsCounter(_meter.CreateCounter<long>("cache_table_restoration_attempts")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, CacheTableRestorationAttemptsCounter> _cacheTableRestorationAttemptsCounterInstruments = new ConcurrentDictionary<Meter, CacheTableRestorationAttemptsCounter>();

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static CacheTableRestorationSuccessCounter CreateCacheTableRestorationSuccessCounter(Meter meter)
        {
            return _cacheTableRestorationSuccessCounterInstruments.GetOrAdd(meter, _meter => new CacheTableRestorationSuccessCounter(_meter.CreateCounter<long>("cache_table_restoration_success")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, CacheTableRestorationSuccessCounter> _cacheTableRestorationSuccessCounterInstruments = new ConcurrentDictionary<Meter, CacheTableRestorationSuccessCounter>();
    }

    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class CacheTablesCreatedCounter
    {
        private readonly Counter<long> _counter;

        public CacheTablesCreatedCounter(Counter<long> counter)
        {
            _counter = counter;
        }

        public void Add(long value, CacheTableTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("sql_dialect", o.SqlDialect), new KeyValuePair<string, object?>("cache_table", o.CacheTable) };
            _counter.Add(value, tagList);
        }
    }

    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class CacheTablesDeletedCounter
    {
        private readonly Counter<long> _counter;

        public CacheTablesDeletedCounter(Counter<long> counter)
        {
            _counter = counter;
        }

        public void Add(long value, CacheTableTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("sql_dialect", o.SqlDialect), new KeyValuePair<string, object?>("cache_table", o.CacheTable) };
            _counter.Add(value, tagList);
        }
    }

    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class CacheTableRestorationAttemptsCounter
    {
        private readonly Counter<long> _counter;

        public CacheTableRestorationAttemptsCounter(Counter<long> counter)
        {
            _counter = counter;
        }

        public void Add(long value, CacheTableTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("sql_dialect", o.SqlDialect), new KeyValuePair<string, object?>("cache_table", o.CacheTable) };
            _counter.Add(value, tagList);
        }
    }

    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class CacheTableRestorationSuccessCounter
    {
        private readonly Counter<long> _counter;

        public CacheTableRestorationSuccessCounter(Counter<long> counter)
        {
            _counter = counter;
        }

        public void Add(long value, CacheTableTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("sql_dialect", o.SqlDialect), new KeyValuePair<string, object?>("cache_table", o.CacheTable) };
            _counter.Add(value, tagList);
        }
    }
}
