/*
 * Sets up the MCP endpoint at /api/mcp. Server registration installs list, call, get and read
 * handlers that forward each request to the McpServer of the InMemoryCore resolved from that
 * request's services. Optional per-user sliding-window rate limiting is added, and middleware sets
 * OAuth discovery headers and answers OPTIONS. The authentication schemes and authorization policy
 * accept whichever schemes the settings enable. The policy and scheme names, and the rate-limit
 * flag, must stay consistent between the registration methods and MapPaMcpEndpoints.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using System;
using System.Linq;
using System.Threading;
using System.Threading.RateLimiting;
using System.Threading.Tasks;
using Selvano.ProcessAnalyzer.Service.Auth;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service;

public static class McpServerInterface
{
    // Rate limiter policy name
    private const string McpRateLimiterPolicy = "McpToolCallRateLimiter";
    
    // Default server instructions:
    private const string DefaultServerInstructions =
        "This is a SELVANO ProcessAnalyzer MCP server. It exposes its capabilities as MCP primitives (tools, prompts, and resources).\r\nThese include built-in primitives mainly used for Process Mining-related tasks, such as analyzing both object-centric and case-centric models and managing the related data.\r\nIn addition, users can create and publish custom primitives that may cover a wide range of tasks beyond Process Mining, including aggregating and deriving data from various data sources, performing ETL operations, modifying data, running analyses, and retrieving insights from Process Mining projects.";

    /// <summary>
    /// Instructions are read once at registration. Null, empty or whitespace-only values fall back
    /// to the default text.
    /// </summary>
    public static void AddPaMcpServer(this IServiceCollection services, ICoreSettings<CoreSettings> settings)
    {
        // Use configured instructions or default if not set
        var serverInstructions = settings.Current?.McpServerConfigurationObject?.ServerInstructions;
        if (string.IsNullOrWhiteSpace(serverInstructions))
            serverInstructions = DefaultServerInstructions;

        services
            .AddMcpServer(options =>
            {
                options.ServerInstructions = serverInstructions;
            })
            .WithHttpTransport(options =>
            {
                // Non-stateless mode keeps MCP session state across HTTP requests instead of
                // treating each request independently.
                options.Stateless = false;
            })
            // Use custom handlers that dispatch to the per-organization MCP server instance.
            .WithListToolsHandler(McpListToolsHandler)
            .WithCallToolHandler(McpCallToolHandler)
            .WithListPromptsHandler(McpListPromptsHandler)
            .WithGetPromptHandler(McpGetPromptHandler)
            .WithListResourcesHandler(McpListResourcesHandler)
            .WithReadResourceHandler(McpReadResourceHandler);
    }

    public static void AddPaMcpServerRateLimiter(this RateLimiterOptions options, ICoreSettings<CoreSettings> settings)
    {
        var mcpSettings = settings.Current;
        // No policy is added when settings are null or the flag is false or unset.
        // MapPaMcpEndpoints checks the same flag before requiring this policy.
        if (mcpSettings is null or { McpServerConfigurationObject.ApiRateLimitEnabled: not true })
            return;

        // Add Rate Limiter
        options.AddPolicy<string>(McpRateLimiterPolicy, context => 
        {
            // Derive a partition key per authenticated user (or IP if anonymous)
            var key = context.User.Identity?.Name
                      ?? context.User.FindFirst("preferred_username")?.Value
                      ?? context.Connection.RemoteIpAddress?.ToString()
                      ?? "anonymous";

            // The partition factory below only runs the first time a key is seen. The limit, 60 by
            // default, is fixed for that key from then on, and later setting changes apply only to
            // new keys.
            var apiRateLimit = settings.Current?.McpServerConfigurationObject?.ApiRateLimitForSingleUser ?? 60;
            
            // Keys fall back from identity name to the preferred_username claim, then the remote
            // IP, then "anonymous", which is one bucket shared by all such callers. With 60
            // permits over one minute in 6 segments, each 10-second segment's used permits return
            // 60 seconds later. QueueLimit 0 rejects excess calls at once instead of queuing them.
            return RateLimitPartition.GetSlidingWindowLimiter(key, _ => new SlidingWindowRateLimiterOptions
            {
                PermitLimit = apiRateLimit,
                Window = TimeSpan.FromMinutes(1), // Default value for rate limit / minute
                SegmentsPerWindow = 6, // Default value for rate limit / 10 seconds
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 0,
            });
        });
    }
    
    public static void UsePaMcpServer(this IApplicationBuilder app)
    {
        // Middleware to set OAuth discovery headers and handle OPTIONS requests for MCP endpoint
        app.Use(async (context, next) =>
        {
            // Matches /api/mcp and paths below it such as /api/mcp/x, but not /api/mcpx.
            if (context.Request.Path.StartsWithSegments("/api/mcp"))
            {
                // Add OAuth discovery headers for MCP endpoint
                Auth.OAuthDiscoveryMiddleware.SetOAuthResponseHeaders(context);
                
                // Handle OPTIONS requests globally for MCP endpoint
                // This ensures clients always get proper OAuth discovery headers even for preflight requests
                if (HttpMethods.IsOptions(context.Request.Method))
                {
                    // Ends the request with 204 and no body, so later middleware and the endpoint
                    // never run for OPTIONS.
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    return; // Don't continue to endpoint mapping for OPTIONS requests
                }
            }

            await next();
        });
    }

    public static void MapPaMcpEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Read when endpoints are mapped. If the settings service is missing or the flag is unset,
        // the endpoint gets no rate limiting.
        if (endpoints.ServiceProvider.GetService<ICoreSettings<CoreSettings>>()?.Current
                ?.McpServerConfigurationObject?.ApiRateLimitEnabled ?? false)
        {
            endpoints.MapMcp("api/mcp")
                .RequireAuthorization(McpAuthenticationDefaults.PolicyName)
                .RequireRateLimiting(McpRateLimiterPolicy);
        }
        else
        {
            endpoints.MapMcp("api/mcp")
                .RequireAuthorization(McpAuthenticationDefaults.PolicyName);
        }
    }

    /// <summary>
    /// Each MCP scheme is registered only under its condition. AddMcpAuthenticationPolicies checks
    /// the same conditions before naming these schemes in the policy.
    /// </summary>
    public static AuthenticationBuilder AddMcpAuthenticationSchemes(this AuthenticationBuilder builder,
        ICoreSettings<CoreSettings> settings)
    {
        // Add MCP OAuth authentication scheme
        if (!string.IsNullOrEmpty(settings.Current?.McpServerConfigurationObject?.McpApiKey))
        {
            // Requires a non-empty McpApiKey. An empty string counts as not configured.
            builder = builder.AddScheme<McpApiKeyAuthenticationOptions, McpApiKeyAuthenticationHandler>(
                McpAuthenticationDefaults.ApiKeyAuthenticationScheme, opts => { });
        }

        if (settings.Current?.BuiltInOAuthEnabled is true)
        {
            builder = builder.AddScheme<McpOAuthAuthenticationOptions, McpOAuthAuthenticationHandler>(
                McpAuthenticationDefaults.OAuthAuthenticationScheme, opts => { });
        }

        if (Selvano.Utils.Constants.RunningInSnowparkContainer)
        {
            builder = builder.AddScheme<McpSnowflakeAuthenticationOptions, McpSnowflakeAuthenticationHandler>(
                McpAuthenticationDefaults.SnowflakeAuthenticationScheme, opts => { });
        }

        return builder;
    }

    public static AuthorizationBuilder AddMcpAuthenticationPolicies(this AuthorizationBuilder builder,
        ICoreSettings<CoreSettings> settings)
    {
        // The OpenIddict validation scheme is always accepted. The other schemes are added under
        // the same conditions as in AddMcpAuthenticationSchemes.
        return builder.AddPolicy(McpAuthenticationDefaults.PolicyName, policy =>
        {
            policy.AddAuthenticationSchemes("OpenIddict.Validation.AspNetCore");

            // Add MCP OAuth authentication scheme as an option if configured
            if (!string.IsNullOrEmpty(settings.Current?.McpServerConfigurationObject?.McpApiKey))
                policy.AddAuthenticationSchemes(McpAuthenticationDefaults.ApiKeyAuthenticationScheme);

            if (settings.Current?.BuiltInOAuthEnabled is true)
            {
                policy.AddAuthenticationSchemes(McpAuthenticationDefaults.OAuthAuthenticationScheme);
                policy.AddAuthenticationSchemes("BuiltInOAuth");
            }

            if (Selvano.Utils.Constants.RunningInSnowparkContainer)
                policy.AddAuthenticationSchemes(McpAuthenticationDefaults.SnowflakeAuthenticationScheme);

            // A user authenticated by any one listed scheme satisfies the policy.
            policy.RequireAuthenticatedUser();
        });
    }

    /// <summary>
    /// Returns null when the request has no services or no InMemoryCore is registered. The handlers
    /// then fail on core!.McpServer.
    /// </summary>
    private static InMemoryCore GetCore<T>(this RequestContext<T> ctx) where T : class
        => ctx.Services?.GetService<InMemoryCore>()!;

    /// <summary>
    /// Each handler only delegates to the per-core server. Returning the ValueTask directly and
    /// awaiting it give the same result.
    /// </summary>
    private static ValueTask<ListToolsResult> McpListToolsHandler(RequestContext<ListToolsRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return core!.McpServer.ListToolsHandler(ctx, ct);
    }

    private static async ValueTask<CallToolResult> McpCallToolHandler(RequestContext<CallToolRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return await core!.McpServer.CallToolHandler(ctx, ct);
    }

    private static ValueTask<ListPromptsResult> McpListPromptsHandler(RequestContext<ListPromptsRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return core!.McpServer.ListPromptsHandler(ctx, ct);
    }

    private static async ValueTask<GetPromptResult> McpGetPromptHandler(RequestContext<GetPromptRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return await core!.McpServer.GetPromptHandler(ctx, ct);
    }

    private static ValueTask<ListResourcesResult> McpListResourcesHandler(RequestContext<ListResourcesRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return core!.McpServer.ListResourcesHandler(ctx, ct);
    }

    private static async ValueTask<ReadResourceResult> McpReadResourceHandler(RequestContext<ReadResourceRequestParams> ctx,
        CancellationToken ct)
    {
        var core = ctx.GetCore();
        return await core!.McpServer.ReadResourceHandler(ctx, ct);
    }

    /// <summary>
    /// These names join together scheme registration, the policy's scheme list and the endpoint's
    /// RequireAuthorization call.
    /// </summary>
    public static class McpAuthenticationDefaults
    {
        public const string ApiKeyAuthenticationScheme = "McpApiKey";
        public const string OAuthAuthenticationScheme = "McpOAuth";
        public const string SnowflakeAuthenticationScheme = "McpSnowflake";
        public const string PolicyName = "McpPolicy";
    }
}
