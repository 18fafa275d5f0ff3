using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using System;

namespace Selvano.ProcessAnalyzer.Common.Sql.DataServices
{
    /// <summary>
    /// Hold import operation related objects
    /// </summary>
    public class ImportOperationContext : IDisposable
    {
        /// <summary>
        /// Owned by this object; Dispose disposes it, so it must not be used after the import
        /// context is disposed.
        /// </summary>
        public readonly PaContext DbContext;
        public long? ProjectId;
        public long? ModelId;
        public long? TableId;
        /// <summary>
        /// Starts false and is only ever changed by callers; nothing in this class sets it.
        /// </summary>
        public bool ModelCreated = false;

        /// <summary>
        /// Returns project id, or throw exception if project id is not
        /// initiated
        /// </summary>
        public long SafeProjectId
        {
            get
            {
                // Throws when the import has not yet resolved a project, instead of passing back a
                // null id.
                if (!ProjectId.HasValue)
                    throw UnsupportedOperation.Make("ProjectId was expected to be defined");
                
                return ProjectId.Value;
            }
        }

        /// <summary>
        /// Returns model id, or throw exception if model id is not
        /// initiated
        /// </summary>
        public long SafeModelId
        {
            get
            {
                // Same rule as for ProjectId: throws until a model id has been set.
                if (!ModelId.HasValue)
                    throw UnsupportedOperation.Make("ModelId was expected to be defined");

                return ModelId.Value;
            }
        }

        #region Constructors.

        /// <summary>
        /// Initiate with database context
        /// </summary>
        /// <param name="dbContext"></param>
        private ImportOperationContext(PaContext dbContext)
        {
            DbContext = dbContext;
        }

        /// <summary>
        /// Create new context
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static ImportOperationContext Create(string connectionString)
            => new ImportOperationContext(PaContext.CreateContextForConnectionString(connectionString));

        #endregion Constructors.

        #region Implementation of IDisposable.

        /// <summary>
        /// Disposes only the database context; the ids are left as they are.
        /// </summary>
        public void Dispose()
            => DbContext.Dispose();

        #endregion Implementation of IDisposable.
    }
}
