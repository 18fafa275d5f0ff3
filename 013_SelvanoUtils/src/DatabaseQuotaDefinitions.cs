/*
 * Holds optional caps on a database's objects, and HasLimits reports whether any of the seven is
 * set.
 */
namespace Selvano.Utils
{
    /// <summary>
    /// Limits the activation puts on the objects of a database; null means no limit.
    /// </summary>
    public class DatabaseQuotaDefinitions
    {
        /// <summary>
        /// Models are capped as an int, and the other counts as longs.
        /// </summary>
        public int? MaxNumModels { get; set; }
        public long? MaxNumEvents { get; set; }
        public long? MaxNumEventAttributes { get; set; }
        public long? MaxNumCaseAttributes { get; set; }
        public long? MaxNumIntegrationTables { get; set; }
        public long? MaxNumIntegrationTableColumns { get; set; }
        public long? MaxNumIntegrationTableRows { get; set; }

        public bool HasLimits()
        {
            // A single cap that is set, even to zero, makes this true; only all-null means
            // unlimited.
            return MaxNumModels != null || MaxNumEvents != null || MaxNumEventAttributes != null || MaxNumCaseAttributes != null ||
                   MaxNumIntegrationTables != null || MaxNumIntegrationTableColumns != null || MaxNumIntegrationTableRows != null;
        }
    }
}
