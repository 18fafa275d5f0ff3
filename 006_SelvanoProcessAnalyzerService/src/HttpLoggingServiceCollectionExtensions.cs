/*
 * Registers ASP.NET Core HTTP logging only when an "HttpLogging" configuration section exists. It
 * starts from built-in defaults and overrides each one the section supplies in a parseable form,
 * then returns whether anything was registered.
 */
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Selvano.ProcessAnalyzer.Service;
public static class HttpLoggingServiceCollectionExtensions
{
    /// <summary>
    /// Adds HTTP logging services from configuration.
    /// </summary>
    /// <returns>True if HTTP logging is configured</returns>
    public static bool AddHttpLoggingFromConfiguration(this IServiceCollection services, IConfiguration configuration)
    {
        var httpLoggingSection = configuration.GetSection("HttpLogging");
        
        // When the section is missing, nothing is registered and the caller gets false.
        if (!httpLoggingSection.Exists())
        {
            // HTTP logging is not configured
            return false;
        }
        
        // This delegate runs when the logging options are built, so the section is read at that
        // point rather than here.
        services.AddHttpLogging(options =>
        {
            // Default values suitable if HttpLogging configuration section
            // does not specify all settings.
            options.LoggingFields = HttpLoggingFields.All;
            // Body limits are in bytes. Anything beyond 4096 in a body is not logged unless
            // configuration raises the limit.
            options.RequestBodyLogLimit = 4096;
            options.ResponseBodyLogLimit = 4096;
            options.CombineLogs = true;

            // Override values based on configuration.
            if (Enum.TryParse(httpLoggingSection["LoggingFields"], ignoreCase: true, out HttpLoggingFields loggingFields))
                options.LoggingFields = loggingFields;

            // A value that fails to parse, such as "4k", leaves the 4096 default in place, and so
            // does a missing key.
            if (int.TryParse(httpLoggingSection["RequestBodyLogLimit"], out int requestBodyLogLimit))
                options.RequestBodyLogLimit = requestBodyLogLimit;

            if (int.TryParse(httpLoggingSection["ResponseBodyLogLimit"], out int responseBodyLogLimit))
                options.ResponseBodyLogLimit = responseBodyLogLimit;

            // The result is null when the key is absent, which keeps the framework's default media
            // types. A present list replaces them all, so ["application/json"] logs only JSON
            // bodies as text.
            var mediaTypeOptions = httpLoggingSection.GetSection("MediaTypeOptions").Get<string[]>();
            if (mediaTypeOptions is not null)
            {
                options.MediaTypeOptions.Clear();
                foreach (var mediaType in mediaTypeOptions)
                    options.MediaTypeOptions.AddText(mediaType);
            }

            // When true, the request and response are merged into a single log entry per request.
            if (bool.TryParse(httpLoggingSection["CombineLogs"], out bool combineLogs))
                options.CombineLogs = combineLogs;
        });

        return true;
    }
}
