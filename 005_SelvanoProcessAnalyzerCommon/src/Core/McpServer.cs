using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Role = ModelContextProtocol.Protocol.Role;

namespace Selvano.ProcessAnalyzer.Common.Core;

public partial class McpServer
{
    InMemoryCore _core;
    ICoreSettings<CoreSettings> _coreSettings;

    /// <summary>
    /// This captures the trailing ID in names such as "getusers-123", giving 123. Because of the $
    /// anchor only the last hyphen group counts, so "a-1-2" gives 2. It is used for both tool names
    /// and prompt names.
    /// </summary>
    [GeneratedRegex("-(-?\\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ToolNameRegex();

    public bool Enabled => _coreSettings?.Current?.McpServerEnabled ?? false;
    readonly Microsoft.Extensions.Logging.ILogger _logger = Log.Factory != null ? Log.GetLogger<McpServer>() : null;
    
    /// <summary>
    /// Dictionary of active MCP server connections with connection ID as key.
    /// Servers are stored here when they connect and removed when they disconnect.
    /// Used to send notifications to all active servers.
    /// </summary>
    readonly ConcurrentDictionary<string, ActiveConnection> _activeServerConnections = [];

    public McpServer(InMemoryCore core)
    {
        _core = core;
        _coreSettings = core.CoreSettings;
    }

    /// <summary>Init session to process a request that came in</summary>
    /// <param name="ctx">Context of the request</param>
    /// <param name="session">The created session</param>
    /// <param name="errorObjectFactory">Factory to create an U type error object to reply with in case of failure, e.g. ListToolsResult</param>
    /// <returns>The Error object if an error occurred, or null if successful</returns>
    U? McpInitializeSession<T, U>(RequestContext<T> ctx, Func<string, U>? errorObjectFactory, out Session.Session? session) where T: RequestParams where U: class
    {
        session = null;
        
        // First try with Identity name
        var clientName = ctx.User?.Identity?.Name;

        // If it fails, try with the preferred username
        if (string.IsNullOrEmpty(clientName))
        {
            // Some identity providers leave Identity.Name empty, so the "preferred_username" claim
            // is tried as a fallback.
            clientName = ctx.User?.FindFirst("preferred_username")?.Value;
        }
        
        if (string.IsNullOrEmpty(clientName))
        {
            // If no error factory is passed, the method returns null even when it fails, and
            // session stays null. Callers that go on to use session! then depend on always passing
            // a factory.
            return errorObjectFactory?.Invoke("User not found in request context.");
        }

        // The clientId is only dereferenced after this check passes. The cast at session creation
        // assumes that a successful validation always sets it.
        if (!_core.ValidateLogOnWithoutPassword(clientName, out _, out int? clientId, out string clientDisplayName, new Dictionary<string, string>()))
        {
            return errorObjectFactory?.Invoke($"Unable to validate user '{clientName}'.");
        }
        
        // Get client IP from IHttpContextAccessor
        var clientIpAddress = ctx.Services?.GetService<IHttpContextAccessor>()?.HttpContext is { } httpContext 
            ? Utils.GetClientIpAddress(httpContext.Request, _core.UseXForwardedForAsClientIp)
            : null;

        session = _core.SessionManager.CreateSession((int)clientId, clientName, clientDisplayName, clientIpAddress); 
        
        return null;
    }
    
    /// <summary>
    /// Gets icons configuration from MCP configuration JSON.
    /// </summary>
    /// <param name="mcpConfig">MCP configuration JSON element</param>
    /// <returns>List of icons, or null if not configured</returns>
    private List<Icon>? GetIconsConfiguration(JsonElement? mcpConfig)
    {
        // Only a JSON array is accepted. Any other kind, or an array that cannot be deserialized,
        // means no icons, so one bad config entry does not break the listing.
        if (mcpConfig != null && mcpConfig.Value.TryGetProperty("icons", out var iconsElement) && iconsElement.ValueKind == JsonValueKind.Array)
        {
            try
            {
                return JsonSerializer.Deserialize<List<Icon>>(iconsElement);
            }
            catch (JsonException)
            {
                // Invalid icons configuration, return null
            }
        }
        return null;
    }
    
    /// <summary>
    /// Gets meta configuration from MCP configuration JSON.
    /// </summary>
    /// <param name="mcpConfig">MCP configuration JSON element</param>
    /// <returns>JSON object for meta, or null if not configured</returns>
    private System.Text.Json.Nodes.JsonObject? GetMetaConfiguration(JsonElement? mcpConfig)
    {
        // Only a JSON object is accepted. A meta value that is not an object, or cannot be
        // deserialized, means no meta is sent.
        if (mcpConfig != null && mcpConfig.Value.TryGetProperty("meta", out var metaElement) && metaElement.ValueKind == JsonValueKind.Object)
        {
            try
            {
                return JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(metaElement);
            }
            catch (JsonException)
            {
                // Invalid meta configuration, return null
            }
        }
        return null;
    }

    public ValueTask<ListToolsResult> ListToolsHandler(RequestContext<ListToolsRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            // When disabled, the list handlers return an empty list rather than an error, so
            // clients just see no primitives.
            return ValueTask.FromResult(new ListToolsResult());
        }

        if (
            McpInitializeSession(ctx, (_) => new ListToolsResult(), out var session) is {} errorResult
        )
        {
            return ValueTask.FromResult(errorResult);
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return ValueTask.FromResult(new ListToolsResult());
        }
        
        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return CoreClient.CoreInterfaceCallWrapper(_ =>
        {
            var allScripts = GetMcpToolScripts();
            
            // Convert scripts to MCP tools
            // Skip scripts that fail to convert but log the error
            var tools = allScripts
                .Select(script => 
                {
                    // Build input schema as JSON element
                    var inputSchema = script.Configuration?.InputSchema ?? 
                        JsonSerializer.SerializeToElement(new { type = "object", properties = new Dictionary<string, object>(), required = Array.Empty<string>() });
                    
                    // Output schema if specified
                    var outputSchema = script.Configuration?.OutputSchema;
                    
                    // Default ToolAnnotations from McpTool property annotations
                    var mcpTool = script.Configuration?.McpTool;
                    // Annotations that cannot be deserialized are dropped, and the tool is still
                    // listed without them.
                    JsonElement? mcpAnnotations = mcpTool?.TryGetProperty("annotations", out var mcpAnnotationsElement) == true ? mcpAnnotationsElement : null;
                    ToolAnnotations? annotations = null;
                    if (mcpAnnotations != null)
                    {
                        try
                        {
                            annotations = JsonSerializer.Deserialize<ToolAnnotations>(mcpAnnotations.Value);
                        }
                        catch (JsonException)
                        {
                            // Invalid annotations configuration, use default
                            annotations = null;
                        }
                    }

                    try
                    {
                        return new Tool
                        {
                            Name = script.McpPrimitiveName,
                            Title = script.TitleForMcpPrimitive,
                            Description = mcpTool?.TryGetProperty("description", out var descriptionElement) == true ? descriptionElement.ToString() : script.Description,
                            InputSchema = inputSchema,
                            OutputSchema = outputSchema,
                            Annotations = annotations,
                            Icons = GetIconsConfiguration(mcpTool),
                            Meta = GetMetaConfiguration(mcpTool)
                        };
                    }
                    catch (Exception ex)
                    {
                        // A script that cannot be converted is logged and left out. The other
                        // tools are still returned.
                        _logger.WriteLogEntryForException(ex, $"Error converting script {script.Id} to tool", false, null, null, null, nameof(ListToolsHandler));
                        
                        return null;
                    }
                })
                .Where(t => t != null)
                .ToList();
            
            return ValueTask.FromResult(new ListToolsResult
            {
                Tools = tools!
            });
        }, session!, null, null, nameof(ListToolsHandler), false, true, _core, 0, null, false, null);
    }
    
    public async ValueTask<CallToolResult> CallToolHandler(RequestContext<CallToolRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            return new CallToolResult 
            { 
                IsError = true, 
                Content = [new TextContentBlock { Text = "MCP Server is not enabled" }]
            };
        }

        // "unknown" has no numeric suffix, so a missing name always fails the parse inside the
        // wrapper. It never matches a script.
        var toolName = ctx.Params?.Name ?? "unknown";
        _logger.LogDebug("MCP tool call started: {ToolName}", toolName);

        if (
            McpInitializeSession(ctx, (errorMessage) => new CallToolResult 
            { 
                IsError = true, 
                Content = [new TextContentBlock { Text = errorMessage }]
            }, out var session) is {} errorResult
        )
        {
            _logger.LogWarning("MCP tool call failed to initialize session: {ToolName}", toolName);
            
            return errorResult;
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return new CallToolResult 
            { 
                IsError = true, 
                Content = [new TextContentBlock { Text = "MCP Server session not found" }]
            };
        }

        // The raw JSON-RPC params are copied here, before the wrapper runs, and passed to it as
        // the request parameters of the queued call. List handlers pass null instead.
        var requestParameters = ExtensionMethods.CopyTo(ctx.JsonRpcRequest.Params?.ToJsonString() ?? "", "params", new Dictionary<string, string>(), false);

        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return await CoreClient.CoreInterfaceCallWrapper(async operationId =>
        {
            // Extract method ID from tool name (e.g., "getusers-123" -> 123)
            var match = ToolNameRegex().Matches(toolName);
            // The name must end in a hyphen and a number, which is the script ID. The optional
            // second hyphen allows negative IDs, so "getusers--5" gives -5, while "getusers" or
            // "get-5x" is rejected here before any script is looked up.
            if (match.Count != 1 || match[0].Groups.Count != 2 || !long.TryParse(match[0].Groups[1].Value, out long methodId))
            {
                _logger.LogWarning("MCP tool call with invalid tool name: {ToolName}", toolName);
                return new CallToolResult 
                { 
                    IsError = true, 
                    Content = [new TextContentBlock { Text = $"Invalid tool name '{toolName}'." }]
                };
            }
            
            // Get the script by ID
            var script = _core.GetScripts(new[] { methodId }, null).FirstOrDefault(script => script.CanBeUsedAsMcpTool);

            if (script == null)
            {
                _logger.LogWarning("MCP tool not found: {ToolName}, ScriptId: {ScriptId}", toolName, methodId);
                
                return new CallToolResult 
                { 
                    IsError = true, 
                    Content = [new TextContentBlock { Text = $"Tool '{toolName}' not found." }]
                };
            }
            
            // Build parameters dictionary from ctx.Params.Arguments and add WorkerOperationId
            var paramsDict = ctx.Params?.Arguments?.ToDictionary(k => k.Key, v => (object)v.Value) ?? new Dictionary<string, object>();
            // This is added after the client arguments, so a client argument called
            // "WorkerOperationId" is always overwritten by the queued operation's ID.
            paramsDict["WorkerOperationId"] = operationId;
     
            _logger.LogDebug("MCP tool executing script: {ToolName}, title: {ScriptName}, OperationId: {OperationId}", toolName, script.Title, operationId);

            try
            {
                // Get readOnlyHint from tool's Annotations (configured in tool)
                var mcpTool = script.Configuration?.McpTool;
                JsonElement? mcpAnnotations = mcpTool?.TryGetProperty("annotations", out var mcpAnnotationsElement) == true ? mcpAnnotationsElement : null;
                // The hint only counts when "readOnlyHint" is the JSON literal true. A string
                // "true", a missing annotations object or invalid annotations all give false.
                bool readOnlyHint = mcpAnnotations != null && 
                    mcpAnnotations.Value.TryGetProperty("readOnlyHint", out var readOnlyElement) &&
                     readOnlyElement.ValueKind == JsonValueKind.True;
                
                var result = await script.McpCallHandler(toolName, _core, paramsDict, ct, readOnlyHint);
                
                _logger.LogDebug("MCP tool call completed successfully: {ToolName}, title: {ScriptName}", toolName, script.Title);
                
                if (result == null)
                {
                    // A null result is a success with no content, not an error.
                    return new CallToolResult();
                }
                
                // Handle primitive types (int, double, bool, etc.) and strings
                if (result.GetType().IsPrimitive || result is string)
                {
                    // Get MIME type from the tool configuration if specified, otherwise default to "text/plain"
                    JsonElement mimeElement = default;
                    // A configured "mimeType" that is empty or whitespace still makes hasMimeType
                    // true. The result then goes out as an embedded resource with MIME type
                    // "text/plain" instead of as plain text content.
                    var hasMimeType = mcpTool?.TryGetProperty("mimeType", out mimeElement) == true;
                    var mimeType = hasMimeType && !string.IsNullOrWhiteSpace(mimeElement.ToString())
                        ? mimeElement.ToString()
                        : "text/plain";
                    
                    // Convert primitive value to string
                    var resultString = Convert.ToString(result, CultureInfo.InvariantCulture)!;

                    // Return binary content types as base64 encoded
                    if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        return new CallToolResult 
                        { 
                            Content = [ImageContentBlock.FromBytes(Convert.FromBase64String(resultString), mimeType)]
                        };
                    }
                    
                    if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
                    {
                        return new CallToolResult 
                        { 
                            Content = [AudioContentBlock.FromBytes(Convert.FromBase64String(resultString), mimeType)]
                        };
                    }
                    
                    // Return as embedded resource when a MIME type is configured
                    if (hasMimeType)
                    {
                        return new CallToolResult 
                        { 
                            Content = [new EmbeddedResourceBlock 
                            { 
                                Resource = new TextResourceContents 
                                { 
                                    Uri = $"tool:///{script.Id}",
                                    Text = resultString, 
                                    MimeType = mimeType
                                }
                            }]
                        };
                    }
                    
                    // Just text content without binary/custom MIME type
                    return new CallToolResult 
                    { 
                        Content = [new TextContentBlock { Text = resultString }]
                    };
                }

                // This uses Newtonsoft.Json with the MCP converter for data tables.
                // StructuredContent is parsed from the same string, so the text content and the
                // structured content always match.
                var jsonString = Selvano.Utils.Calc.Functions.ToJson(result, Newtonsoft.Json.Formatting.None, false, false, SimpleDataTable.DefaultMcpConverter);
                
                return new CallToolResult
                {
                    Content = [new TextContentBlock { Text = jsonString! }],
                    StructuredContent = jsonString != null ? JsonElement.Parse(jsonString) : null
                };
            }
            catch (FaultException<ScriptValidationError> ex)
            {
                var errorMessage = $"MCP tool validation failed: {toolName}, title: {script.Title}, ValidationType: {ex.Detail.ValidationType}, Error: {ex.Message}";
                _logger.LogWarning(errorMessage);
                
                return new CallToolResult 
                { 
                    IsError = true, 
                    Content = [new TextContentBlock { Text = errorMessage }]
                };
            }
            catch (Exception ex)
            {
                var errorMessage = $"MCP tool call failed: {toolName}, title: {script.Title}, Error: {ex.Message}";
                _logger.LogWarning(ex, errorMessage);
                
                return new CallToolResult 
                { 
                    IsError = true, 
                    Content = [new TextContentBlock { Text = errorMessage }]
                };
            }
        }, session!, null, null, nameof(CallToolHandler), false, true, _core, 0, null, false, requestParameters);
    }
    
    /// <summary>
    /// Represents an active MCP server connection.
    /// Stores the server instance and extracted user ID for notification targeting.
    /// </summary>
    class ActiveConnection(ModelContextProtocol.Server.McpServer server, ClaimsPrincipal user)
    {
        public readonly ModelContextProtocol.Server.McpServer Server = server;
        readonly ClaimsPrincipal _user = user;
        long? _userId = null;
        
        /// <summary>
        /// The ID is parsed once, from the NameIdentifier claim, and then cached. If the claim is
        /// missing it stays null, and the lookup runs again on the next read. A value that is not a
        /// number makes long.Parse throw.
        /// </summary>
        public long? UserId => _userId ??= _user.Claims
            .FirstOrDefault(claim => claim.Type == ClaimTypes.NameIdentifier)?.Value is { } r ? long.Parse(r) : (long?)null;
    }
    
    /// <summary>
    /// Notifies all active MCP servers that the tools list has changed.
    /// This tells clients to refresh their cached tools list.
    /// </summary>
    public void OnToolsListChanged(int? userId = null) => OnEntityListChanged("tool", "notifications/tools/list_changed", userId);

    /// <summary>
    /// Notifies all active MCP servers that the prompts list has changed.
    /// This tells clients to refresh their cached prompts list.
    /// </summary>
    public void OnPromptsListChanged(int? userId = null) => OnEntityListChanged("prompt", "notifications/prompts/list_changed", userId);

    /// <summary>
    /// Notifies all active MCP servers that the resources list has changed.
    /// This tells clients to refresh their cached resources list.
    /// </summary>
    public void OnResourcesListChanged(int? userId = null) => OnEntityListChanged("resource", "notifications/resources/list_changed", userId);

    /// <summary>
    /// Notifies all active MCP servers that a list has changed.
    /// </summary>
    private void OnEntityListChanged(string entityName, string notificationMethod, int? userId)
    {
        // This returns early when nothing is connected, so no task is started just to find an
        // empty list.
        if (!Enabled || _activeServerConnections.Count == 0)
        {
            return;
        }

        // Fire and forget the notification
        _ = OnEntityListChangedAsync(entityName, notificationMethod, userId).ContinueWith(t => 
            _logger.WriteLogEntryForException(t.Exception, methodName: nameof(OnEntityListChanged)), 

            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Notifies all active MCP servers that a list has changed, asynchronously.
    /// Skips servers that fails to receive the notification.
    /// </summary>
    private async Task OnEntityListChangedAsync(string entityName, string notificationMethod, int? userId)
    {
        // Filter servers by userId if specified
        List<ActiveConnection> serverConnections = [.. userId.HasValue ? 
            _activeServerConnections.Values.Where(sc => sc.UserId == userId) :
            _activeServerConnections.Values];

        if (serverConnections.Count == 0)
        {
            return;
        }

        var messageDetails = userId != null ? $" for user {userId}" : "";
        _logger.LogDebug("MCP {EntityName} list has potentially changed{MessageDetails}. Sending notifications to {ServersCount} clients.", entityName, messageDetails, serverConnections.Count);

        // Send notifications to all servers asynchronously
        // Use Task.WhenAll to send to all simultaneously rather than sequentially
        await Task.WhenAll(serverConnections.Select(async serverConnection =>
        {
            try
            {
                await serverConnection.Server.SendNotificationAsync(notificationMethod, CancellationToken.None);
            }
            catch
            {
                // Skip problematic servers
                _activeServerConnections.TryRemove(serverConnection.Server.SessionId, out _);
            }
        }));
    }
    
    /// <summary>
    /// Handler for listing available MCP resources.
    /// Returns scripts that have resource names configured.
    /// </summary>
    public ValueTask<ListResourcesResult> ListResourcesHandler(RequestContext<ListResourcesRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            return ValueTask.FromResult(new ListResourcesResult());
        }
        
        if (
            McpInitializeSession(ctx, (_) => new ListResourcesResult(), out var session) is {} errorResult
        )
        {
            return ValueTask.FromResult(errorResult);
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return ValueTask.FromResult(new ListResourcesResult());
        }
        
        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return CoreClient.CoreInterfaceCallWrapper(_ =>
        {
            var allScripts = GetMcpResourceScripts();
            
            // Convert scripts to MCP resources
            // Skip scripts that fail to convert but log the error
            var resources = allScripts
                .Select(script => 
                {
                    try
                    {
                        // Get resource configuration from McpResource property
                        var mcpResource = script.Configuration?.McpResource;
                        var description = mcpResource?.TryGetProperty("description", out var descriptionElement) == true ? descriptionElement.ToString() : script.Description;

                        // Get mimeType parameter if specified in McpResource
                        var mimeType = mcpResource?.TryGetProperty("mimeType", out var mimeTypeElement) == true ? mimeTypeElement.ToString() : "text/plain";
                        
                        var title = script.TitleForMcpPrimitive;

                        Annotations? annotations = null;
                        if (mcpResource?.TryGetProperty("annotations", out var annotationsElement) == true)
                        {
                            try
                            {
                                annotations = JsonSerializer.Deserialize<Annotations>(annotationsElement);
                            }
                            catch (JsonException) {}
                        }

                        long? size = null;
                        // Size is only set when it is a whole number that fits in Int64. Anything
                        // else leaves it null.
                        if (mcpResource?.TryGetProperty("size", out var sizeElement) == true && sizeElement.TryGetInt64(out var actualSize))
                        {
                            size = actualSize;
                        }

                        return new Resource
                        {
                            Uri = $"script:///{script.Id}",
                            Name = script.McpPrimitiveName,
                            Title = title,
                            Description = description,
                            MimeType = mimeType,
                            Annotations = annotations,
                            Size = size,
                            Icons = GetIconsConfiguration(mcpResource),
                            Meta = GetMetaConfiguration(mcpResource)
                        };
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLogEntryForException(ex, $"Error converting script {script.Id} to resource", false, methodName: nameof(ListResourcesHandler));
                        
                        return null;
                    }
                })
                .Where(r => r != null)
                .ToList();
            
            return ValueTask.FromResult(new ListResourcesResult
            {
                Resources = resources!
            });
        }, session!, null, null, nameof(ListResourcesHandler), false, true, _core, 0, null, false, null);
    }

    /// <summary>
    /// Handler for reading an MCP resource.
    /// </summary>
    public async ValueTask<ReadResourceResult> ReadResourceHandler(RequestContext<ReadResourceRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            return new ReadResourceResult
            {
                Contents = [new TextResourceContents { Uri = ctx.Params?.Uri ?? "", Text = "MCP Server is not enabled", MimeType = "text/plain" }]
            };
        }
        
        var resourceUri = ctx.Params?.Uri ?? "unknown";
        _logger.LogDebug("MCP resource read started: {ResourceUri}", resourceUri);

        if (
            McpInitializeSession(ctx, (errorMessage) => new ReadResourceResult
            {
                Contents = [new TextResourceContents { Uri = resourceUri, Text = errorMessage, MimeType = "text/plain" }]
            }, out var session) is {} errorResult
        )
        {
            _logger.LogWarning("MCP resource read failed to initialize session: {ResourceUri}", resourceUri);
            
            return errorResult;
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return new ReadResourceResult
            {
                Contents = [new TextResourceContents { Uri = resourceUri, Text = "MCP Server session not found", MimeType = "text/plain" }]
            };
        }

        var requestParameters = ExtensionMethods.CopyTo(ctx.JsonRpcRequest.Params?.ToJsonString() ?? "", "params", new Dictionary<string, string>(), false);

        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return await CoreClient.CoreInterfaceCallWrapper(async operationId =>
        {
            // Extract script ID from resource URI (e.g., "script:///123" -> 123)
            if (!resourceUri.StartsWith("script:///") || !long.TryParse(resourceUri["script:///".Length..], out long scriptId))
            {
                _logger.LogWarning("MCP resource read with invalid URI: {ResourceUri}", resourceUri);
                return new ReadResourceResult
                {
                    Contents = [new TextResourceContents { Uri = resourceUri, Text = $"Invalid resource URI '{resourceUri}'.", MimeType = "text/plain" }]
                };
            }

            // This has the same rule as tools: the script must be enabled as a resource, not just
            // exist.
            var script = _core.GetScripts(new[] { scriptId }, null).FirstOrDefault(script => script.CanBeUsedAsMcpResource);
            
            if (script == null)
            {
                _logger.LogWarning("MCP resource not found: {ResourceUri}, ScriptId: {ScriptId}", resourceUri, scriptId);
                return new ReadResourceResult
                {
                    Contents = [new TextResourceContents { Uri = resourceUri, Text = $"Resource '{resourceUri}' not found.", MimeType = "text/plain" }]
                };
            }

            // Resource reads pass no client arguments. Only the operation ID goes to the script.
            var paramsDict = new Dictionary<string, object>() { ["WorkerOperationId"] = operationId };

            _logger.LogDebug("MCP resource executing script: {ResourceUri}, title: {ScriptName}, OperationId: {OperationId}", resourceUri, script.Title, operationId);
            
            try
            {
                // Execute the script
                var res = await script.McpCallHandler(resourceUri, _core, paramsDict, ct, false);
                
                _logger.LogDebug("MCP resource read completed successfully: {ResourceUri}, title: {ScriptName}", resourceUri, script.Title);
                
                // Script may return text or a base64-encoded string
                var resultString = res as string ?? Convert.ToString(res, CultureInfo.InvariantCulture) ?? "";

                // Get mimeType from Configuration if specified, otherwise default to "text/plain"
                var mimeType = script.Configuration?.McpResource?.TryGetProperty("mimeType", out var mimeElement) == true 
                    ? mimeElement.ToString() 
                    : "text/plain";
                
                // Check if mimeType is a binary type
                var resource = !Functions.IsBinaryMimeType(mimeType)
                    ? new TextResourceContents
                    {
                        Uri = resourceUri,
                        Text = resultString,
                        MimeType = mimeType
                    }
                    : (ResourceContents)new BlobResourceContents
                    {
                        Uri = resourceUri,
                        Blob = Encoding.UTF8.GetBytes(resultString),
                        MimeType = mimeType
                    };
                
                return new ReadResourceResult
                {
                    Contents = [resource]
                };
            }
            catch (Exception ex)
            {
                var errorMessage = $"MCP resource read failed: {resourceUri}, title: {script.Title}, Error: {ex.Message}";
                _logger.LogWarning(ex, errorMessage);
                return new ReadResourceResult
                {
                    Contents = [new TextResourceContents { Uri = resourceUri, Text = errorMessage, MimeType = "text/plain" }]
                };
            }
        }, session, null, null, nameof(ReadResourceHandler), false, true, _core, 0, null, false, requestParameters);
    }

    /// <summary>
    /// Tracks a server for notification purposes. If the server is not already tracked, it is added to the dictionary.
    /// </summary>
    /// <param name="server">The server to track</param>
    /// <param name="user">The client principal of the request containing the current user's identity</param>
    /// <returns>The active connection instance of the server, or null if the tracking failed (such as if the server or its session ID is null).</returns>
    private ActiveConnection? TrackServer(ModelContextProtocol.Server.McpServer? server, ClaimsPrincipal user)
    {
        // Without a session ID there is no key to store the connection under, so the callers treat
        // this as a failed request.
        if (server?.SessionId == null)
        {
            return null;
        }

        // The first principal seen for a session is kept. Later requests on the same session do
        // not update the user, so user-filtered notifications use the first caller.
        if (_activeServerConnections.TryGetValue(server.SessionId, out var ret))
        {
            return ret;
        }

        // TryGetValue followed by the indexer is not atomic. Two requests at the same time can
        // both create a connection object, and the last write wins.
        ret = new(server, user);
        _activeServerConnections[server.SessionId] = ret;

        return ret;
    }

    /// <summary>
    /// Handler for listing available MCP prompts.
    /// Returns scripts that have prompt names configured.
    /// </summary>
    public ValueTask<ListPromptsResult> ListPromptsHandler(RequestContext<ListPromptsRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            return ValueTask.FromResult(new ListPromptsResult());
        }
        
        if (
            McpInitializeSession(ctx, (_) => new ListPromptsResult(), out var session) is {} errorResult
        )
        {
            return ValueTask.FromResult(errorResult);
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return ValueTask.FromResult(new ListPromptsResult());
        }
        
        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return CoreClient.CoreInterfaceCallWrapper(_ =>
        {
            var allScripts = GetMcpPromptScripts();
            
            // Convert scripts to MCP prompts
            // Skip scripts that fail to convert but log the error
            var prompts = allScripts
                .Select(script => 
                {
                    try
                    {
                        // Get prompt configuration from McpPrompt property
                        var mcpPrompt = script.Configuration?.McpPrompt;
                        var description = mcpPrompt?.TryGetProperty("description", out var descriptionElement) == true ? descriptionElement.ToString() : script.Description;
                        List<PromptArgument>? arguments = null;

                        // Prompt arguments are only read from a JSON array. Invalid entries drop
                        // all the arguments, but the prompt is still listed.
                        if (mcpPrompt?.TryGetProperty("arguments", out var argumentsElement) == true && argumentsElement.ValueKind == JsonValueKind.Array)
                        {
                            try
                            {
                                arguments = JsonSerializer.Deserialize<List<PromptArgument>>(argumentsElement);
                            }
                            catch (JsonException) {}
                        }
                        
                        return new Prompt
                        {
                            Name = script.McpPrimitiveName,
                            Title = script.TitleForMcpPrimitive,
                            Description = description,
                            Arguments = arguments,
                            Icons = GetIconsConfiguration(mcpPrompt),
                            Meta = GetMetaConfiguration(mcpPrompt)
                        };
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLogEntryForException(ex, $"Error converting script {script.Id} to prompt", false, null, null, null, nameof(ListPromptsHandler));
                        
                        return null;
                    }
                })
                .Where(p => p != null)
                .ToList();
            
            return ValueTask.FromResult(new ListPromptsResult
            {
                Prompts = prompts!
            });
        }, session!, null, null, nameof(ListPromptsHandler), false, true, _core, 0, null, false, null);
    }

    /// <summary>
    /// Handler for getting an MCP prompt.
    /// </summary>
    public async ValueTask<GetPromptResult> GetPromptHandler(RequestContext<GetPromptRequestParams> ctx, CancellationToken ct)
    {
        if (!Enabled)
        {
            return new GetPromptResult 
            {
                Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = "MCP Server is not enabled" } }]
            };
        }
        
        var promptName = ctx.Params?.Name ?? "unknown";
        _logger.LogDebug("MCP prompt call started: {PromptName}", promptName);

        if (
            McpInitializeSession(ctx, (errorMessage) => new GetPromptResult 
            {
                Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = errorMessage } }]
            }, out var session) is {} errorResult
        )
        {
            _logger.LogWarning("MCP prompt call failed to initialize session: {PromptName}", promptName);
            
            return errorResult;
        }
        
        // Track server (in case it was not done on initialization)
        if (TrackServer(ctx.Server, ctx.User) == null)
        {
            return new GetPromptResult 
            {
                Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = "MCP Server session not found" } }]
            };
        }

        var requestParameters = ExtensionMethods.CopyTo(ctx.JsonRpcRequest.Params?.ToJsonString() ?? "", "params", new Dictionary<string, string>(), false);

        // Use CoreInterfaceCallWrapper to queue the call and make the session busy
        return await CoreClient.CoreInterfaceCallWrapper(async operationId =>
        {
            // Extract script ID from prompt name
            var match = ToolNameRegex().Matches(promptName);
            if (match.Count != 1 || match[0].Groups.Count != 2 || !long.TryParse(match[0].Groups[1].Value, out long scriptId))
            {
                _logger.LogWarning("MCP prompt call with invalid prompt name: {PromptName}", promptName);
                
                return new GetPromptResult 
                { 
                    Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = $"Invalid prompt name '{promptName}'." } }]
                };
            }

            // Get the script by ID
            var script = _core.GetScripts(new[] { scriptId }, null).FirstOrDefault(script => script.CanBeUsedAsMcpPrompt);
            
            if (script == null)
            {
                _logger.LogWarning("MCP prompt not found: {PromptName}, ScriptId: {ScriptId}", promptName, scriptId);
                
                return new GetPromptResult 
                { 
                    Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = $"Prompt '{promptName}' not found." } }]
                };
            }
            
            // Build parameters dictionary from ctx.Params.Arguments and add WorkerOperationId
            var paramsDict = ctx.Params?.Arguments?.ToDictionary(k => k.Key, v => (object)v.Value) ?? new Dictionary<string, object>();
            paramsDict["WorkerOperationId"] = operationId;
     
            _logger.LogDebug("MCP prompt executing script: {PromptName}, title: {ScriptName}, OperationId: {OperationId}", promptName, script.Title, operationId);

            try
            {
                // Execute the script
                var result = await script.McpCallHandler(promptName, _core, paramsDict, ct, false);
                
                _logger.LogDebug("MCP prompt call completed successfully: {PromptName}, title: {ScriptName}", promptName, script.Title);
                
                // Script may return text or a base64-encoded string
                var resultString = result as string ?? Convert.ToString(result, CultureInfo.InvariantCulture) ?? "";

                return new GetPromptResult 
                { 
                    Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = resultString } }]
                };
            }
            catch (Exception ex)
            {
                var errorMessage = $"MCP prompt call failed: {promptName}, title: {script.Title}, Error: {ex.Message}";
                _logger.LogWarning(ex, errorMessage);
                
                return new GetPromptResult 
                { 
                    Messages = [new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = errorMessage } }] 
                };
            }
        }, session!, null, null, nameof(GetPromptHandler), false, true, _core, 0, null, false, requestParameters);
    }
    
    /// <summary>
    /// Each listing asks the core for all scripts, filtered by one primitive flag passed as a
    /// string "True".
    /// </summary>
    private IEnumerable<Script> GetMcpToolScripts() => _core.GetScripts(null, new Dictionary<string, string> { { "GetAll", bool.TrueString }, { "McpToolsOnly", bool.TrueString } });
    private IEnumerable<Script> GetMcpResourceScripts() => _core.GetScripts(null, new Dictionary<string, string> { { "GetAll", bool.TrueString }, { "McpResourcesOnly", bool.TrueString } });
    private IEnumerable<Script> GetMcpPromptScripts() => _core.GetScripts(null, new Dictionary<string, string> { { "GetAll", bool.TrueString }, { "McpPromptsOnly", bool.TrueString } });
}
