using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Selvano.ProcessAnalyzer.Service
{
    /// <summary>
    /// Middleware that rewrites the "SelvanoAuthorization" header
    /// (that is used to bypass auth gateway on Snowflake SPCS deployments)
    /// into "Authorization" header used by ASP.NET Core authentication.
    /// </summary>
    public class AuthHeaderMiddleware(RequestDelegate next)
    {
        private readonly RequestDelegate _next = next;

        /// <summary>
        /// Runs before authentication so that handlers see the rewritten header.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            // When both headers are present, the custom header's value replaces any existing
            // Authorization value.
            if (context.Request.Headers.TryGetValue("SelvanoAuthorization", out var selvanoAuthHeader))
            {
                // Move header value to Authorization header
                context.Request.Headers["Authorization"] = selvanoAuthHeader;
            }

            await _next(context);
        }
    }
}
