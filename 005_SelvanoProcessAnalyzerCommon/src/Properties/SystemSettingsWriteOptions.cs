using System;

namespace Selvano.ProcessAnalyzer.Common.Properties;

/// <summary>
/// Combinable options; each value is a separate bit.
/// </summary>
[Flags]
public enum SystemSettingsWriteOptions
{
    None = 0,

    /// <summary>
    /// Controls whether secret values are allowed to be written to the database.
    /// This is typically used when making safe-stripped copy of the system settings.
    /// </summary>
    AllowSecrets = 1,
    IgnoreApiRestrictions = 1 << 1,
}
