namespace Selvano.ProcessAnalyzer.Service.Auth;

/// <summary>Constants for builtin OAuth authentication scheme.</summary>
public static class BuiltInOAuthAuthenticationDefaults
{
    /// <summary>Authentication scheme name for JWT bearer validation.</summary>
    public const string AuthenticationScheme = "BuiltInOAuth";

    /// <summary>Authorization policy name.</summary>
    public const string PolicyName = "BuiltInOAuthPolicy";
}
