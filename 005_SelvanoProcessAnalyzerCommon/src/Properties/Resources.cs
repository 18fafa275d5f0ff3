// Strongly-typed access to Properties/Resources.resx; the first commit holds neither. A resource that is not in the .resx (the database scripts, the built-in system project and its query texts) reads as null, which the callers report.
namespace Selvano.ProcessAnalyzer.Common.Properties
{
    /// <summary>
    /// Every property below reads the string resource whose key is its own name, through one shared
    /// ResourceManager.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Built on first use by ??= and reused afterwards. The base name must match the embedded
        /// resource's manifest name, or lookups cannot find the resource set.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ??= new global::System.Resources.ResourceManager("Selvano.ProcessAnalyzer.Common.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Passed to every lookup; while it is null, ResourceManager uses the current UI culture of
        /// the calling thread.
        /// </summary>
        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        /// Each property call performs a fresh lookup; any caching is left to ResourceManager
        /// itself.
        /// </summary>
        private static string Get(string name) => ResourceManager.GetString(name, Culture);

        /// <summary>
        /// nameof ties the key to the property name, so renaming a property changes the resource it
        /// reads.
        /// </summary>
        internal static string initializedb => Get(nameof(initializedb));
        internal static string optimizedb => Get(nameof(optimizedb));
        internal static string deletedb => Get(nameof(deletedb));
        internal static string SystemProjectJson => Get(nameof(SystemProjectJson));
        internal static string GenericQueryDescription => Get(nameof(GenericQueryDescription));
        internal static string GenericQueryInputSchema => Get(nameof(GenericQueryInputSchema));
        internal static string GenericQueryQueryConfigurationDescription => Get(nameof(GenericQueryQueryConfigurationDescription));
        internal static string MeaQueryCode => Get(nameof(MeaQueryCode));
        internal static string MeaQueryDescription => Get(nameof(MeaQueryDescription));
        internal static string MeaQueryInputSchema => Get(nameof(MeaQueryInputSchema));
        internal static string SqlTableNameModel => Get(nameof(SqlTableNameModel));
        internal static string SqlTableNameView => Get(nameof(SqlTableNameView));
        internal static string SqlTableNameReport => Get(nameof(SqlTableNameReport));
        internal static string SqlColumnModelId => Get(nameof(SqlColumnModelId));
        internal static string SqlColumnModelNumAnalyses => Get(nameof(SqlColumnModelNumAnalyses));
        internal static string SqlColumnViewId => Get(nameof(SqlColumnViewId));
        internal static string SqlColumnViewNumAnalyses => Get(nameof(SqlColumnViewNumAnalyses));
    }
}
