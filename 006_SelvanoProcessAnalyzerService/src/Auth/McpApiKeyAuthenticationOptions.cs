/*
 * Adds nothing to AuthenticationSchemeOptions; it serves as a separate options type for one
 * scheme.
 */
using Microsoft.AspNetCore.Authentication;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    public class McpApiKeyAuthenticationOptions : AuthenticationSchemeOptions { }
}
