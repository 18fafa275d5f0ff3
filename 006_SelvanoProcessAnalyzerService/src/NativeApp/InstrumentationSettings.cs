/*
 * Works out the logging level and whether metric, trace and log export are on, once, on first
 * access to any property through a shared static Lazy. The results are then reused for the life of
 * the process. Export flags come from OpenTelemetry environment variables. Inside a Snowpark
 * container, levels read from Snowflake also set the log level and can switch off metrics and
 * traces.
 */
using Microsoft.Extensions.Logging;
using Selvano.ProcessAnalyzer.Common.NativeApp;
using Selvano.Utils;
using System;

namespace Selvano.ProcessAnalyzer.Service.NativeApp;

public class InstrumentationSettings
{
    private record struct LevelValues(
        LogLevel LogLevel,
        bool MetricEnabled,
        bool TraceEnabled,
        bool LogsEnabled);

    private static readonly Lazy<LevelValues> LazyOptions = new(SetInstrumentationLevels);

    public LogLevel LogLevel => LazyOptions.Value.LogLevel;

    public bool MetricEnabled => LazyOptions.Value.MetricEnabled;

    public bool TraceEnabled => LazyOptions.Value.TraceEnabled;

    public bool LogsEnabled => LazyOptions.Value.LogsEnabled;

    /// <summary>
    /// Matching is exact and case-sensitive, so any other string, such as "OFF" or "info", maps to
    /// LogLevel.None.
    /// </summary>
    private static LogLevel GetLogLevel(string level) => level switch
    {
        "TRACE" => LogLevel.Trace,
        "DEBUG" => LogLevel.Debug,
        "INFO" => LogLevel.Information,
        "WARN" => LogLevel.Warning,
        "ERROR" => LogLevel.Error,
        "FATAL" => LogLevel.Critical,
        _ => LogLevel.None
    };

    private static LevelValues SetInstrumentationLevels()
    {
        string? Env(string key) => Environment.GetEnvironmentVariable(key);

        var hasDefaultEndpoint = !string.IsNullOrWhiteSpace(Env("OTEL_EXPORTER_OTLP_ENDPOINT"));
        // An unset exporter variable reads as null, which is not "none", so setting an endpoint
        // alone enables the signal.
        var metricExporterRequested = (hasDefaultEndpoint || !string.IsNullOrWhiteSpace(Env("OTEL_EXPORTER_OTLP_METRICS_ENDPOINT")))
            && Env("OTEL_METRICS_EXPORTER") != "none";
        var traceExporterRequested = (hasDefaultEndpoint || !string.IsNullOrWhiteSpace(Env("OTEL_EXPORTER_OTLP_TRACES_ENDPOINT")))
            && Env("OTEL_TRACES_EXPORTER") != "none";
        var logsExporterRequested = (hasDefaultEndpoint || !string.IsNullOrWhiteSpace(Env("OTEL_EXPORTER_OTLP_LOGS_ENDPOINT")))
            && Env("OTEL_LOGS_EXPORTER") != "none";

        var defaults = new LevelValues(LogLevel.Warning, metricExporterRequested, traceExporterRequested, logsExporterRequested);

        if (!Constants.RunningInSnowparkContainer)
        {
            return defaults;
        }

        string? loggingLevel = null;
        string? metricsLevel = null;
        string? tracingLevel = null;

        try
        {
            var api = SnowflakeApi.Create();
            // Blocks on the async query because the Lazy factory is synchronous.
            var values = api.QuerySingleRow<string>(
            "select SYSTEM$APPLICATION_GET_LOG_LEVEL('metadata'), SYSTEM$APPLICATION_GET_METRIC_LEVEL('metadata'), SYSTEM$APPLICATION_GET_TRACE_LEVEL('metadata')").GetAwaiter().GetResult();

            if (values.Length != 3)
            {
                // A row of the wrong width keeps the environment-only defaults. An exception
                // instead leaves all three levels null, which turns metrics and traces off.
                return defaults;
            }

            loggingLevel = values[0];
            metricsLevel = values[1];
            tracingLevel = values[2];
        }
        catch (Exception x)
        {
            Console.Error.WriteLine($"Can not read instrumentation parameters from Snowflake: {x}");
        }

        // A blank log level falls back to Warning. For example, metricsLevel "NONE" or
        // tracingLevel "OFF" turns that signal off even when its exporter was requested. Logs
        // export depends only on the environment.
        return new LevelValues(
            !string.IsNullOrWhiteSpace(loggingLevel) ? GetLogLevel(loggingLevel) : LogLevel.Warning,
            metricExporterRequested && !string.IsNullOrWhiteSpace(metricsLevel) && metricsLevel != "NONE",
            traceExporterRequested && !string.IsNullOrWhiteSpace(tracingLevel) && tracingLevel != "OFF",
            logsExporterRequested);
    }
}
