/*
 * Authenticates requests that carry a shared API key in a custom header, checking it against the
 * key held in core settings. If no key is configured or the header is absent, it returns no result
 * so other schemes can try. A key that does not match fails the request. On a match it checks that
 * the fixed service user name is valid and issues a principal with that name and the McpClient
 * role.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Service;

namespace Selvano.ProcessAnalyzer.Service.Auth;

public class McpApiKeyAuthenticationHandler : AuthenticationHandler<McpApiKeyAuthenticationOptions>
{
    /// <summary>
    /// Every key-authenticated request is mapped to this single user name, so it must pass
    /// Utils.Core.IsValidUserName or authentication fails even with a correct key.
    /// </summary>
    private const string ApiKeyPAUserName = "MCP Client";
    private const string ApiKeyHeaderName = "X-Mcp-Api-Key";
    private readonly ICoreSettings<CoreSettings> _coreSettings;

    public McpApiKeyAuthenticationHandler(
        IOptionsMonitor<McpApiKeyAuthenticationOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        ICoreSettings<CoreSettings> coreSettings)
        : base(options, logger, encoder)
    {
        _coreSettings = coreSettings;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing settings object or MCP configuration yields null here, which is treated the
        // same as an empty key.
        var configuredKey = _coreSettings.Current?.McpServerConfigurationObject?.McpApiKey;

        // NoResult instead of Fail leaves the request to other schemes, so key authentication is
        // simply off when no key is set.
        if (string.IsNullOrEmpty(configuredKey))
            return Task.FromResult(AuthenticateResult.NoResult());

        if (!Request.Headers.TryGetValue(ApiKeyHeaderName, out var providedKey))
            return Task.FromResult(AuthenticateResult.NoResult());

        var configuredBytes = Encoding.UTF8.GetBytes(configuredKey);
        var providedBytes = Encoding.UTF8.GetBytes(providedKey.ToString());

        // FixedTimeEquals takes the same time wherever the bytes differ; arrays of different
        // lengths compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(configuredBytes, providedBytes))
            return Task.FromResult(AuthenticateResult.Fail("Invalid API key."));

        if (!Utils.Core.IsValidUserName(ApiKeyPAUserName))
            return Task.FromResult(AuthenticateResult.Fail("MCP API key user is not configured in ProcessAnalyzer."));

        var claims = new[]
        {
            new Claim(ClaimTypes.Name, ApiKeyPAUserName),
            new Claim(ClaimTypes.Role, "McpClient")
        };

        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);

        Logger.LogInformation("MCP API key authentication successful for user '{UserName}'.", ApiKeyPAUserName);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
