using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

namespace Selvano.ProcessAnalyzer.Common.Sql.Operations
{
    /// <summary>
    /// Represents an abstract operation on the database, without any database specifics
    /// </summary>
    /// <typeparam name="TRequest">Request type for this operation</typeparam>
    /// <typeparam name="TResponse">Response type for this operation</typeparam>
    internal abstract class InMemoryCoreOperation<TRequest, TResponse> : MetadataDatabaseOperation<TRequest, TResponse>
    {
        /// <summary>
        /// Gives derived operations access to the in-memory core alongside the metadata context
        /// created for each call.
        /// </summary>
        protected InMemoryCore Core { get; }

        protected InMemoryCoreOperation(InMemoryCore core, int logOnlyOperationsExceedingMs = 0)
            : base(core.ConnectionString, null, logOnlyOperationsExceedingMs)
        {
            Core = core;
        }
    }
}
