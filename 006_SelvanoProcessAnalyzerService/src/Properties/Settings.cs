using Microsoft.Extensions.Configuration;

namespace Selvano.ProcessAnalyzer.Service.Properties
{
    /// <summary>
    /// The service's own settings, read from the "Application" section of the configuration (appsettings.json, environment).
    /// </summary>
    public class Settings
    {
        public static Settings Default { get; set; } = new Settings();

        /// <summary>
        /// Behind a proxy the client's address comes from the X-Forwarded-For header.
        /// </summary>
        public bool UseXForwardedForAsClientIp { get; set; }

        public static void Bind(IConfiguration configuration) => configuration.GetSection("Application").Bind(Default);
    }
}
