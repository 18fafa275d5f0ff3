/*
 * Authenticates requests by taking the user name that the Snowpark container environment places in
 * a request header. Outside that environment it returns no result, so other schemes can decide. If
 * the header is missing it fails, and a request marked as coming from a trusted agent must also
 * arrive from address 0.0.0.0. On success it builds a principal named after the header value with
 * the McpClient role.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Selvano.Utils;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace Selvano.ProcessAnalyzer.Service.Auth;

public class McpSnowflakeAuthenticationHandler: AuthenticationHandler<McpSnowflakeAuthenticationOptions>
{
    const string SnowflakeUserHeaderName = "sf-context-current-user";
    const string TrustedAgentHeaderName = "x-snowflake-agent-orchestrator-trusted";
    public McpSnowflakeAuthenticationHandler(IOptionsMonitor<McpSnowflakeAuthenticationOptions> options,
                ILoggerFactory logger,
                UrlEncoder encoder)
                : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Selvano.Utils.Constants.RunningInSnowparkContainer)
        {
            Logger.LogWarning("Snowflake authentication is not enabled.");
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // The indexer returns empty StringValues when the header is absent, so ToString gives an
        // empty string; several header values would be joined with commas.
        var userHeader = Context.Request.Headers[SnowflakeUserHeaderName].ToString();
        if (string.IsNullOrWhiteSpace(userHeader))
        {
            Logger.LogWarning("Snowflake authentication: Header Sf-Context-Current-User should be provided");
            return Task.FromResult(AuthenticateResult.Fail("Invalid snowflake credentials."));
        }
        // A missing header casts to null and compares false, so the address check below is
        // skipped.
        var trustedAgent = string.Equals((string?)Context.Request.Headers[TrustedAgentHeaderName], "true", StringComparison.OrdinalIgnoreCase);
        if (trustedAgent && !Equals(Context.Connection.RemoteIpAddress, System.Net.IPAddress.Any))
        {
            Logger.LogWarning("Snowflake authentication: Remote IP address should be 0.0.0.0 for trusted agent requests");
            return Task.FromResult(AuthenticateResult.Fail("Invalid snowflake credentials."));
        }

        // Passing the scheme name as the authentication type makes the identity count as
        // authenticated.
        var identity = new ClaimsIdentity(this.Scheme.Name);
        identity.AddClaim(new Claim(ClaimTypes.Name, userHeader));
        identity.AddClaim(new Claim(ClaimTypes.Role, "McpClient"));
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, this.Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }    
}
