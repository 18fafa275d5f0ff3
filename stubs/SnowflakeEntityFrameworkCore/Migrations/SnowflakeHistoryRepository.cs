// Stand-in for Snowflake.EntityFrameworkCore's migration history repository: the history table's SQL in Snowflake's dialect.
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

namespace Snowflake.EntityFrameworkCore.Migrations.Internal
{
    public class SnowflakeHistoryRepository : HistoryRepository
    {
        public SnowflakeHistoryRepository(HistoryRepositoryDependencies dependencies) : base(dependencies) { }

        public override LockReleaseBehavior LockReleaseBehavior => LockReleaseBehavior.Explicit;

        protected override string ExistsSql =>
            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = "
            + Dependencies.TypeMappingSource.GetMapping(typeof(string)).GenerateSqlLiteral(TableName)
            + (TableSchema == null ? "" : " AND TABLE_SCHEMA = " + Dependencies.TypeMappingSource.GetMapping(typeof(string)).GenerateSqlLiteral(TableSchema));

        protected override bool InterpretExistsResult(object value) => Convert.ToInt64(value) != 0;

        public override string GetCreateIfNotExistsScript()
            => GetCreateScript().Replace("CREATE TABLE", "CREATE TABLE IF NOT EXISTS");

        public override string GetBeginIfNotExistsScript(string migrationId) => throw new NotSupportedException("Snowflake scripts have no conditional blocks.");

        public override string GetBeginIfExistsScript(string migrationId) => throw new NotSupportedException("Snowflake scripts have no conditional blocks.");

        public override string GetEndIfScript() => throw new NotSupportedException("Snowflake scripts have no conditional blocks.");

        public override IMigrationsDatabaseLock AcquireDatabaseLock() => throw new NotSupportedException("The Snowflake Entity Framework provider is not available.");

        public override Task<IMigrationsDatabaseLock> AcquireDatabaseLockAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException("The Snowflake Entity Framework provider is not available.");
    }
}
