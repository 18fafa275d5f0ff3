/*
 * Empty options type for an authentication scheme, inheriting every base setting.
 */
using Microsoft.AspNetCore.Authentication;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    public class BuiltInOAuthAuthenticationOptions : AuthenticationSchemeOptions;
}
