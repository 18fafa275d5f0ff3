using System;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    /// <summary>
    /// The internal version of this build (its assembly version); the standalone database name
    /// carries its major number.
    /// </summary>
    public static class VersionMapping
    {
        public static Version GetCurrentInternalVersionNumber()
        {
            return typeof(VersionMapping).Assembly.GetName().Version ?? new Version(1, 0);
        }
    }
}
