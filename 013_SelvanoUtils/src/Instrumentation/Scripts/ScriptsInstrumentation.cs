using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Diagnostics.Metrics;

namespace Selvano.Utils.Instrumentation.Scripts
{
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    internal static class GeneratedInstrumentsFactory
    {
        public static ScriptsRunningCounter CreateScriptsRunning(Meter meter)
        {
            return ScriptsRunningCounterInstruments.GetOrAdd(meter,a => new ScriptsRunningCounter(a.CreateUpDownCounter<int>("scripts_running")));
        }
        private static readonly ConcurrentDictionary<Meter, ScriptsRunningCounter> ScriptsRunningCounterInstruments = new ConcurrentDictionary<Meter, ScriptsRunningCounter>();

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static ScriptDurationCounter CreateScriptDurationCounter(Meter meter)
        {
            return _scriptDurationCounterInstruments.GetOrAdd(meter, _meter => new ScriptDurationCounter(_meter.CreateHistogram<double>("script_duration")));
        }
        
        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        private static ConcurrentDictionary<Meter, ScriptDurationCounter> _scriptDurationCounterInstruments = new ConcurrentDictionary<Meter, ScriptDurationCounter>();
    }
    
    public static class ScriptsInstrumentation
    {
        public static readonly ScriptsRunningCounter RunningCount = ScriptsInstrumentationFactory.CreateScriptsRunning(Instrumentation.AppMeter);

        public static readonly ScriptDurationCounter Duration = ScriptsInstrumentationFactory.CreateScriptDuration(Instrumentation.AppMeter);
    }
    
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public static class ScriptsInstrumentationFactory
    {
        public static ScriptsRunningCounter CreateScriptsRunning(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateScriptsRunning(meter);
        }

        [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
        public static ScriptDurationCounter CreateScriptDuration(Meter meter)
        {
            return GeneratedInstrumentsFactory.CreateScriptDurationCounter(meter);
        }
    }

    public sealed class ScriptsRunningCounter
    {
        private UpDownCounter<int> _upDownCounter;
        public ScriptsRunningCounter(UpDownCounter<int> upDown)
        {
            _upDownCounter = upDown;
        }

        public void Add(int value, ScriptTags o)
        {
            TagList tagList = new TagList() { new KeyValuePair<string, object?>("id", o.Id) };
            _upDownCounter.Add(value, in tagList);
        }
    }
    
    /// <summary>
    /// Identifies one dimension.
    /// </summary>
    public readonly struct ScriptTags
    {
        public ScriptTags(long id)
        {
            this.Id = id.ToString();
        }
        [TagName("id")]
        public string Id { get; init; }
    }
    
    [GeneratedCode("Microsoft.Gen.Metrics", "10.10.0.0")]
    public sealed class ScriptDurationCounter
    {
        private readonly Histogram<double> _histogram;

        public ScriptDurationCounter(Histogram<double> histogram)
        {
            _histogram = histogram;
        }

        public void Record(double value, ScriptTags o)
        {
            var tagList = new TagList() { new KeyValuePair<string, object?>("id", o.Id) };
            _histogram.Record(value, tagList);
        }
    }
}
