using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
    /// <summary>
    /// The SELVANO MEA connection string: the JSON {"url": ..., "logOnName": ..., "password": ...}
    /// stored as a secure value or as the default connection string.
    /// </summary>
    public class MeaConnectionSettings
    {
        [JsonProperty("url")]
        public Uri Url { get; set; }

        [JsonProperty("logOnName")]
        public string LogOnName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// The service address with a trailing slash, so that operation names can be appended.
        /// </summary>
        public string GetUrlEndingWithSlash()
        {
            var url = Url.ToString();
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        /// <summary>
        /// The JSON body of the Authenticate call: the log-on name and password.
        /// </summary>
        public HttpContent AuthenticationRequestContent()
        {
            var body = JsonConvert.SerializeObject(new { logOnName = LogOnName, password = Password });
            return new StringContent(body, Encoding.UTF8, "application/json");
        }
    }
}
