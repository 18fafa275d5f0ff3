/*
 * Adds OAuthDiscoveryMiddleware to the request pipeline at the point where UseOAuthDiscovery is
 * called.
 */
using Microsoft.AspNetCore.Builder;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    public static class OAuthDiscoveryMiddlewareExtensions
    {
        public static IApplicationBuilder UseOAuthDiscovery(this IApplicationBuilder app)
        {
            return app.UseMiddleware<OAuthDiscoveryMiddleware>();
        }
    }
}
