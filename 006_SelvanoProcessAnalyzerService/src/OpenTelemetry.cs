/*
 * Registers OpenTelemetry metrics, tracing and logging for the service, each switched on by its
 * own flag. Each signal gets an OTLP exporter whose endpoint, protocol, headers and timeout are
 * read from configuration keys named after the per-signal OTLP environment variables. Metrics also
 * include values from the SqlClient EventSource: a private EventListener turns each EventCounters
 * payload into an observable gauge or counter the first time it sees a counter name. The latest
 * values are kept in a dictionary that the instrument callbacks read when metrics are collected.
 * ApplyConfigurationUsingSpecificationEnvVars overrides only options whose key is present and
 * parses, so exporter defaults stay in place otherwise.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Selvano.ProcessAnalyzer.Service.NativeApp;
using Selvano.Utils.Instrumentation;

namespace Selvano.ProcessAnalyzer.Service;


public static class OpenTelemetry
{
    public static void ConfigureTelemetry(this IServiceCollection services, IConfiguration configuration)
    {
        // The three signal flags come from this new instance; the configuration argument is used
        // only for exporter options.
        var instrumentationSettings = new InstrumentationSettings();
        var openTelemetryBuilder = services
            .AddOpenTelemetry()
            .ConfigureResource(resource => resource.AddService("SELVANO.ProcessAnalyzer"));

        if (instrumentationSettings.MetricEnabled)
        {
            // Removes logging from the HttpClient registered under this name, so requests made
            // through it write no HTTP client log entries, which could otherwise be exported when
            // OTLP logging is on.
            services.AddHttpClient("OtlpMetricExporter").RemoveAllLoggers();
            openTelemetryBuilder.WithMetrics(metrics =>
            {
                // The "metrics" name gives this exporter its own named options instance, separate
                // from the "tracing" and "logging" exporters.
                metrics.AddMeter(Instrumentation.AppMeter.Name)
                    .AddRuntimeInstrumentation()
                    .AddAspNetCoreInstrumentation()
                    .AddMeter("Microsoft.EntityFrameworkCore")
                    .AddEventCounters("Microsoft.Data.SqlClient.EventSource", "microsoft.sqlclient")
  
                    .AddOtlpExporter("metrics", options => ApplyConfigurationUsingSpecificationEnvVars(
                        options,
                        configuration,
                        OtlpSpecConfigDefinitions.MetricsEndpointEnvVarName,
                        OtlpSpecConfigDefinitions.MetricsProtocolEnvVarName,
                        OtlpSpecConfigDefinitions.MetricsHeadersEnvVarName,
                        OtlpSpecConfigDefinitions.MetricsTimeoutEnvVarName));
            });
        }
        if (instrumentationSettings.TraceEnabled)
        {
            services.AddHttpClient("OtlpTraceExporter").RemoveAllLoggers();
            // The wildcard matches every ActivitySource whose name starts with
            // "SELVANO.ProcessAnalyzer.".
            openTelemetryBuilder.WithTracing(tracing =>
                tracing
                    .AddSource("SELVANO.ProcessAnalyzer.*") // Instrument our custom activity source
                    .AddAspNetCoreInstrumentation()
                    .AddEntityFrameworkCoreInstrumentation()
                    .AddOtlpExporter("tracing", options => ApplyConfigurationUsingSpecificationEnvVars(
                        options,
                        configuration,
                        OtlpSpecConfigDefinitions.TracesEndpointEnvVarName,
                        OtlpSpecConfigDefinitions.TracesProtocolEnvVarName,
                        OtlpSpecConfigDefinitions.TracesHeadersEnvVarName,
                        OtlpSpecConfigDefinitions.TracesTimeoutEnvVarName))
            );
        }

        if (instrumentationSettings.LogsEnabled)
        {
            services.AddHttpClient("OtlpLogExporter").RemoveAllLoggers();
            services.AddLogging(logging =>
                logging.AddOpenTelemetry(loggerOptions =>
                {
                    loggerOptions.IncludeFormattedMessage = true;
                    loggerOptions.IncludeScopes = true;
                    loggerOptions
                        .SetResourceBuilder(ResourceBuilder.CreateDefault()
                            .AddService("SELVANO.ProcessAnalyzer"))
                        .AddOtlpExporter("logging", options => ApplyConfigurationUsingSpecificationEnvVars(
                            options,
                            configuration,
                            OtlpSpecConfigDefinitions.LogsEndpointEnvVarName,
                            OtlpSpecConfigDefinitions.LogsProtocolEnvVarName,
                            OtlpSpecConfigDefinitions.LogsHeadersEnvVarName,
                            OtlpSpecConfigDefinitions.LogsTimeoutEnvVarName));
                }));
        }
    }
    
    /// <summary>
    /// The provider listens to a Meter named after the EventSource, and the listener creates a
    /// Meter with that same name, so both names must match. The listener refreshes every second and
    /// prefixes instrument names with prefix.
    /// </summary>
    public static MeterProviderBuilder AddEventCounters(this MeterProviderBuilder builder, string meterName, string prefix)
    {
        return builder
            .AddMeter(meterName)
            .AddInstrumentation(() => new EventCountersMetrics(meterName, prefix, 1));
    }


        /// <summary>
    /// A class that listens to the event counters from a given providerName
    /// and converts them into OpenTelemetry metrics.
    /// </summary>
    private sealed class EventCountersMetrics : EventListener
    {
        /// <summary>
        /// Named after the EventSource; it both creates the instruments and acts as the filter name
        /// in the event callbacks.
        /// </summary>
        private readonly Meter meter;
        private readonly string prefix;
        private readonly int refreshIntervalSecs;

        // Contains all the instruments that are created, indexed by their name.
        private readonly ConcurrentDictionary<string, Instrument> instruments = new();

        // Contains all the counter observations that are pending to be collected, indexed by their name.
        private readonly ConcurrentDictionary<string, double> values = new();
        /// <summary>
        /// The EventListener base constructor can call OnEventSourceCreated before this body runs,
        /// while meter is still null.
        /// </summary>
        public EventCountersMetrics(string meterName, string prefix = "", int refreshIntervalSecs = 1)
        {
            this.prefix = prefix;
            this.refreshIntervalSecs = refreshIntervalSecs;
            this.meter = new Meter(meterName);
        
            // Some subscription may already be available, try to subscribe
            var eventSource = EventSource.GetSources().FirstOrDefault(x => x.Name == meterName);
            // Sources announced during base construction were skipped because meter was null, so
            // an existing matching source is enabled here.
            if (eventSource != null)
            {
              EnableEvents(eventSource);
            }
        }
    
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            var eventSourceName = eventSource.Name;
        
            // The null-conditional is needed because this runs from the base constructor before
            // meter is assigned; every source is ignored at that point.
            if (eventSourceName != this.meter?.Name)
            {
                return;
            }

            EnableEvents(eventSource);
        }
    
        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            var eventSourceName = eventData.EventSource.Name;
        
            // Only the "EventCounters" event carries counter values; other events from the same
            // source are dropped.
            if (eventSourceName != this.meter.Name
                || eventData.EventName != "EventCounters")
            {
                return;
            }
        
            // The first payload item is a dictionary of counter fields; anything else is ignored.
            if (eventData.Payload == null || eventData.Payload.Count == 0
                || eventData.Payload[0] is not IDictionary<string, object> eventPayload)
            {
                return;
            }

            var counterPayloadFound = eventPayload.TryGetValue("Name", out var counterName);
            if (!counterPayloadFound)
            {
                return;
            }
            var name = counterName.ToString();

            var gaugeFound = eventPayload.TryGetValue("Mean", out var valueObj);
            var counterFound = eventPayload.TryGetValue("Increment", out var incrementValueObj);
        
            // A "Mean" field marks a mean counter, which becomes a gauge, and "Increment" marks an
            // incrementing counter. A payload with both fields or neither is skipped.
            if (gaugeFound == counterFound)
            {
                return;
            }
            
            // Invariant culture keeps the numeric conversion independent of the process locale.
            var value = Convert.ToDouble(gaugeFound ? valueObj : incrementValueObj, CultureInfo.InvariantCulture);
            UpdateInstrumentWithEvent(gaugeFound, name, value);
        }
    
        /// <summary>
        /// The value is passed as a string, for example "1" for the default one-second interval.
        /// </summary>
        private Dictionary<string, string?> GetEnableEventsArguments()
        {
            return new Dictionary<string, string?>
            {
                {"EventCounterIntervalSec", this.refreshIntervalSecs.ToString(CultureInfo.InvariantCulture)},
            };
        }
    
        private void EnableEvents(EventSource eventSource)
        {
            // The EventCounterIntervalSec argument is what makes the source publish counters.
            // Critical level with no keywords keeps other events to a minimum.
            this.EnableEvents(eventSource, EventLevel.Critical, EventKeywords.None, this.GetEnableEventsArguments()!);
        }

        /// <summary>
        /// Records a value and creates its instrument on first sight. Any exception is swallowed,
        /// so a failed creation loses that event and the next event for the name tries again.
        /// </summary>
        private void UpdateInstrumentWithEvent(bool isGauge, string name, double value)
        {
            try
            {
                // A gauge keeps only the latest mean, while a counter accumulates increments (3
                // then 2 gives 5), so the observable counter reports a cumulative total.
                this.values.AddOrUpdate(name, value, ((_, existing) => isGauge ? value : existing + value));
                if (!this.instruments.ContainsKey(name))
                {
                    // With prefix "microsoft.sqlclient", a counter named "x" is exported as
                    // "microsoft.sqlclient.x"; an empty prefix leaves the name unchanged.
                    var metricName = string.IsNullOrEmpty(prefix) ? name : $"{prefix}.{name}";
                    // The callback reads values at collection time, so it always sees the latest
                    // stored value. The value is stored before the instrument exists, so the
                    // lookup finds a key.
                    Instrument instrument = isGauge
                        ? this.meter.CreateObservableGauge<double>(metricName, () => this.values[name])
                        : this.meter.CreateObservableCounter<double>(metricName, () => this.values[name]);
                    // Keyed by the unprefixed counter name, matching the keys in values.
                    this.instruments.TryAdd(name, instrument);
                }
            }
            catch
            {
                // Gracefully ignoring errors during instrument creations.
                // Can happen as the instruments are created on demand when the first events are received.
            }
        }
    }
    
  
    /// <summary>
    /// These key names follow the OTLP exporter environment variable specification. The per-signal
    /// names are passed to ApplyConfigurationUsingSpecificationEnvVars.
    /// </summary>
    private static class OtlpSpecConfigDefinitions
    {
        public const string DefaultEndpointEnvVarName = "OTEL_EXPORTER_OTLP_ENDPOINT";
        public const string DefaultHeadersEnvVarName = "OTEL_EXPORTER_OTLP_HEADERS";
        public const string DefaultTimeoutEnvVarName = "OTEL_EXPORTER_OTLP_TIMEOUT";
        public const string DefaultProtocolEnvVarName = "OTEL_EXPORTER_OTLP_PROTOCOL";

        public const string LogsEndpointEnvVarName = "OTEL_EXPORTER_OTLP_LOGS_ENDPOINT";
        public const string LogsHeadersEnvVarName = "OTEL_EXPORTER_OTLP_LOGS_HEADERS";
        public const string LogsTimeoutEnvVarName = "OTEL_EXPORTER_OTLP_LOGS_TIMEOUT";
        public const string LogsProtocolEnvVarName = "OTEL_EXPORTER_OTLP_LOGS_PROTOCOL";

        public const string MetricsEndpointEnvVarName = "OTEL_EXPORTER_OTLP_METRICS_ENDPOINT";
        public const string MetricsHeadersEnvVarName = "OTEL_EXPORTER_OTLP_METRICS_HEADERS";
        public const string MetricsTimeoutEnvVarName = "OTEL_EXPORTER_OTLP_METRICS_TIMEOUT";
        public const string MetricsProtocolEnvVarName = "OTEL_EXPORTER_OTLP_METRICS_PROTOCOL";

        public const string TracesEndpointEnvVarName = "OTEL_EXPORTER_OTLP_TRACES_ENDPOINT";
        public const string TracesHeadersEnvVarName = "OTEL_EXPORTER_OTLP_TRACES_HEADERS";
        public const string TracesTimeoutEnvVarName = "OTEL_EXPORTER_OTLP_TRACES_TIMEOUT";
        public const string TracesProtocolEnvVarName = "OTEL_EXPORTER_OTLP_TRACES_PROTOCOL";
    }
    
    /// <summary>
    /// Reads each key from configuration and overrides the matching exporter option only when the
    /// value is usable. Other options keep whatever the exporter already set.
    /// </summary>
    private static void ApplyConfigurationUsingSpecificationEnvVars(
        OtlpExporterOptions options,
        IConfiguration configuration,
        string endpointEnvVarKey,
        string protocolEnvVarKey,
        string headersEnvVarKey,
        string timeoutEnvVarKey)
    {
        var endpoint = configuration[endpointEnvVarKey];
        // Relative or malformed URIs are ignored and the exporter's endpoint is left as it was.
        if (!string.IsNullOrWhiteSpace(endpoint) && Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri))
        {
            options.Endpoint = endpointUri;
        }

        var protocol = configuration[protocolEnvVarKey];
        if (!string.IsNullOrWhiteSpace(protocol))
        {
            // The comparison is ordinal and case-sensitive: "grpc" and "http/protobuf" are
            // accepted, while "GRPC" or any other value leaves the protocol unchanged.
            if (string.Equals(protocol, "grpc"))
            {
                options.Protocol = OtlpExportProtocol.Grpc;
            }
            else if (string.Equals(protocol, "http/protobuf"))
            {
                options.Protocol = OtlpExportProtocol.HttpProtobuf;
            }
        }

        var headers = configuration[headersEnvVarKey];
        if (!string.IsNullOrWhiteSpace(headers))
        {
            // The string is passed through unparsed; OtlpExporterOptions expects comma-separated
            // key=value pairs.
            options.Headers = headers;
        }

        var timeout = configuration[timeoutEnvVarKey];
        // NumberStyles.None allows digits only, so "-5", " 10" and "1,000" are rejected, while
        // "10000" sets a 10-second timeout.
        if (!string.IsNullOrWhiteSpace(timeout) && int.TryParse(timeout, NumberStyles.None, CultureInfo.InvariantCulture, out var timeoutMs))
        {
            options.TimeoutMilliseconds = timeoutMs;
        }
    }
}
