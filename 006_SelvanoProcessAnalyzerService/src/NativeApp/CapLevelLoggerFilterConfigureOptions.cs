using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selvano.ProcessAnalyzer.Service.NativeApp
{
    /// <summary>
    /// Caps the logging: nothing below the given level is written, whatever the configuration says.
    /// </summary>
    public class CapLevelLoggerFilterConfigureOptions : IConfigureOptions<LoggerFilterOptions>
    {
        private readonly LogLevel _capLevel;

        public CapLevelLoggerFilterConfigureOptions(LogLevel capLevel)
        {
            _capLevel = capLevel;
        }

        public void Configure(LoggerFilterOptions options)
        {
            options.MinLevel = _capLevel;
            options.Rules.Add(new LoggerFilterRule(null, null, null, (_, _, level) => level >= _capLevel));
        }
    }
}
