using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Selvano.Utils.Calc;
using Microsoft.Extensions.Diagnostics.Metrics;

namespace Selvano.Utils.Instrumentation.KpiAnalysis
{
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    internal static class GeneratedInstrumentsFactory
    {
        public static KpiAnalysisRunningCounter CreateKpiAnalysisRunning(Meter meter)
        {
            return KpiAnalysisRunningCounterInstruments.GetOrAdd(meter,a => new KpiAnalysisRunningCounter(a.CreateUpDownCounter<int>("analysis_running")));
        }
        public static KpiAnalysisMemoryUsageCounter CreateKpiAnalysisMemoryUsage(Meter meter)
        {
            return KpiAnalysisMemoryUsageCounterInstruments.GetOrAdd(meter,a => new KpiAnalysisMemoryUsageCounter(a.CreateGauge<long>("analysis_memory_usage")));
        }
        private static readonly ConcurrentDictionary<Meter, KpiAnalysisRunningCounter> KpiAnalysisRunningCounterInstruments = new ConcurrentDictionary<Meter, KpiAnalysisRunningCounter>();
        private static readonly ConcurrentDictionary<Meter, KpiAnalysisMemoryUsageCounter> KpiAnalysisMemoryUsageCounterInstruments = new ConcurrentDictionary<Meter, KpiAnalysisMemoryUsageCounter>();

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static KpiAnalysisDurationCounter CreateKpiAnalysisDurationCounter(Meter meter)
        {
            return _kpiAnalysisDurationCounterInstruments.GetOrAdd(meter, _meter => new KpiAnalysisDurationCounter(_meter.CreateHistogram<double>("analysis_duration")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, KpiAnalysisDurationCounter> _kpiAnalysisDurationCounterInstruments = new ConcurrentDictionary<Meter, KpiAnalysisDurationCounter>();
    }
    
    public static class KpiAnalysisInstrumentation
    {
        public static readonly KpiAnalysisRunningCounter RunningCount = KpiAnalysisInstrumentationFactory.CreateKpiAnalysisRunning(Instrumentation.AppMeter);

        public static readonly KpiAnalysisDurationCounter Duration = KpiAnalysisInstrumentationFactory.CreateKpiAnalysisDuration(Instrumentation.AppMeter);

        public static readonly KpiAnalysisMemoryUsageCounter MemoryUsage = KpiAnalysisInstrumentationFactory.CreateKpiAnalysisMemoryUsage(Instrumentation.AppMeter);
    }
    
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public static class KpiAnalysisInstrumentationFactory
    {
        public static KpiAnalysisRunningCounter CreateKpiAnalysisRunning(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateKpiAnalysisRunning(meter);
        }

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static KpiAnalysisDurationCounter CreateKpiAnalysisDuration(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateKpiAnalysisDurationCounter(meter);
        }
        public static KpiAnalysisMemoryUsageCounter CreateKpiAnalysisMemoryUsage(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateKpiAnalysisMemoryUsage(meter);
        }
    }

    public sealed class KpiAnalysisMemoryUsageCounter
    {
        private Gauge<long> _gauge;
        public KpiAnalysisMemoryUsageCounter(Gauge<long> upDown)
        {
            _gauge = upDown;
        }
        public void Record(long value, KpiAnalysisTags o)
        {
            Gauge<long> gauge = _gauge;
            long measurement = value;
            TagList tagList = o.ToTagList();
            gauge.Record(measurement, in tagList);
        }
    }

    public sealed class KpiAnalysisRunningCounter
    {
        private UpDownCounter<int> _upDownCounter;
        public KpiAnalysisRunningCounter(UpDownCounter<int> upDown)
        {
            _upDownCounter = upDown;
        }
        public void Add(int value, KpiAnalysisTags o)
        {
            UpDownCounter<int> counter = _upDownCounter;
            int delta = value;
            TagList tagList = o.ToTagList();
            counter.Add(delta, in tagList);
        }
    }

    public readonly struct KpiAnalysisTags
    {
        [TagName("context_type")]
        public CalculationContextType ContextType { get; }

        [TagName("prefer_sql_data_frame")]
        public string PreferSqlDataFrame { get; }

        [TagName("project_id")]
        public string ProjectId { get; }

        [TagName("model_id")]
        public string ModelId { get; }

        [TagName("filter_id")]
        public string FilterId { get; }

        public KpiAnalysisTags(CalculationContextType contextType, bool preferSqlDataFrame, long? projectId, long? modelId, long? filterId)
        {
            ContextType = contextType;
            PreferSqlDataFrame = preferSqlDataFrame.ToString();
            ProjectId = projectId?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ModelId = modelId?.ToString(System.Globalization.CultureInfo.InvariantCulture);
            FilterId = filterId?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public TagList ToTagList()
        {
            TagList tags = new TagList();
            tags.Add("context_type", ContextType);
            tags.Add("prefer_sql_data_frame", PreferSqlDataFrame);
            tags.Add("project_id", ProjectId);
            tags.Add("model_id", ModelId);
            tags.Add("filter_id", FilterId);
            return tags;
        }
    }
    
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class KpiAnalysisDurationCounter
    {
        private readonly Histogram<double> _histogram;

        public KpiAnalysisDurationCounter(Histogram<double> histogram)
        {
            _histogram = histogram;
        }

        public void Record(double value, KpiAnalysisTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("context_type", o.ContextType.ToString()), new KeyValuePair<string, object?>("prefer_sql_data_frame", o.PreferSqlDataFrame), new KeyValuePair<string, object?>("project_id", o.ProjectId), new KeyValuePair<string, object?>("model_id", o.ModelId), new KeyValuePair<string, object?>("filter_id", o.FilterId) };
            _histogram.Record(value, tagList);
        }
    }
}
