using Newtonsoft.Json;

namespace Selvano.Utils
{
    public static class Constants
    {
        /// <summary>
        /// True when the service runs in a Snowpark container, which gives it the SNOWFLAKE_HOST of its account.
        /// </summary>
        public static readonly bool RunningInSnowparkContainer = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SNOWFLAKE_HOST"));

        /// <summary>
        /// One serializer with the default settings, shared for converting objects to JSON tokens.
        /// </summary>
        public static readonly JsonSerializer JsonSerializerInstance = JsonSerializer.CreateDefault();
    }
}
