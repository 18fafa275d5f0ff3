/*
 * Sets up logging for runs inside a Snowpark container. There, other providers are removed, the
 * level cap comes from InstrumentationSettings, and console output becomes single-line JSON from
 * SnowflakeJsonConsoleFormatter. Outside the container AddSnowflake leaves the builder unchanged.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.NativeApp
{
    public static class SnowflakeEventsLoggerProviderExtensions
    {
        public static ILoggingBuilder SetCapLevel(this ILoggingBuilder logging, LogLevel capLevel)
        {
            // Registered as a singleton options configurator, so it is applied when the logger
            // filter options are built.
            logging.Services.Add(ServiceDescriptor.Singleton<IConfigureOptions<LoggerFilterOptions>>(
                new CapLevelLoggerFilterConfigureOptions(capLevel)));

            return logging;
        }

        public static ILoggingBuilder AddSnowflake(this ILoggingBuilder logging)
        {
            if (!Constants.RunningInSnowparkContainer) 
                return logging;

            // Removes earlier providers so entries are not also written in another format.
            logging.ClearProviders();
            var settings = new InstrumentationSettings();
            logging.SetCapLevel(settings.LogLevel);
            logging.AddConsoleFormatter<SnowflakeJsonConsoleFormatter, JsonConsoleFormatterOptions>(options =>
            {
                // Relaxed escaping leaves characters such as non-ASCII letters unescaped, and no
                // indentation keeps each entry on one line.
                options.JsonWriterOptions = new JsonWriterOptions
                {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    Indented = false
                };
            });

            logging.AddConsole(options =>
            {
                // Must equal the name passed to the formatter's base constructor, or the console
                // provider will not select it.
                options.FormatterName = "SnowflakeJson";
            });

            return logging;
        }
    }
}
