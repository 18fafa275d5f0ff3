// Stand-in for Snowflake.EntityFrameworkCore's option, table and index extensions (the provider itself is not available).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.DependencyInjection;

namespace Snowflake.EntityFrameworkCore
{
    public static class SnowflakeDbContextOptionsBuilderExtensions
    {
        public static DbContextOptionsBuilder UseSnowflake(this DbContextOptionsBuilder optionsBuilder, string connectionString, Action<SnowflakeDbContextOptionsBuilder> snowflakeOptionsAction = null)
        {
            var extension = (SnowflakeOptionsExtension)(optionsBuilder.Options.FindExtension<SnowflakeOptionsExtension>() ?? new SnowflakeOptionsExtension()).WithConnectionString(connectionString);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            snowflakeOptionsAction?.Invoke(new SnowflakeDbContextOptionsBuilder(optionsBuilder));
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder UseSnowflake(this DbContextOptionsBuilder optionsBuilder, Action<SnowflakeDbContextOptionsBuilder> snowflakeOptionsAction = null)
            => optionsBuilder.UseSnowflake(null, snowflakeOptionsAction);

        public static DbContextOptionsBuilder<TContext> UseSnowflake<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, string connectionString, Action<SnowflakeDbContextOptionsBuilder> snowflakeOptionsAction = null) where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)((DbContextOptionsBuilder)optionsBuilder).UseSnowflake(connectionString, snowflakeOptionsAction);

        public static DbContextOptionsBuilder<TContext> UseSnowflake<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, Action<SnowflakeDbContextOptionsBuilder> snowflakeOptionsAction = null) where TContext : DbContext
            => (DbContextOptionsBuilder<TContext>)((DbContextOptionsBuilder)optionsBuilder).UseSnowflake(null, snowflakeOptionsAction);
    }

    public class SnowflakeDbContextOptionsBuilder : RelationalDbContextOptionsBuilder<SnowflakeDbContextOptionsBuilder, SnowflakeOptionsExtension>
    {
        public SnowflakeDbContextOptionsBuilder(DbContextOptionsBuilder optionsBuilder) : base(optionsBuilder) { }
    }

    /// <summary>
    /// Holds the relational options (connection string, history table); the provider's services are
    /// not available, so a context using it cannot start.
    /// </summary>
    public class SnowflakeOptionsExtension : RelationalOptionsExtension
    {
        private DbContextOptionsExtensionInfo _info;

        public SnowflakeOptionsExtension() { }

        protected SnowflakeOptionsExtension(SnowflakeOptionsExtension copyFrom) : base(copyFrom) { }

        public override DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

        protected override RelationalOptionsExtension Clone() => new SnowflakeOptionsExtension(this);

        /// <summary>
        /// Unlike a real provider, which registers its database services here, this stub always
        /// throws, so any context configured with UseSnowflake fails once EF Core builds its
        /// service provider.
        /// </summary>
        public override void ApplyServices(IServiceCollection services)
            => throw new NotSupportedException("The Snowflake Entity Framework provider is not available; use the Postgres or SqlServer database provider.");

        private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : RelationalExtensionInfo(extension)
        {
            public override bool IsDatabaseProvider => true;

            public override string LogFragment => "using Snowflake ";

            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) => debugInfo["Snowflake"] = "1";
        }
    }

    public static class SnowflakeTableBuilderExtensions
    {
        private const string HybridTableAnnotation = "Snowflake:HybridTable";

        /// <summary>
        /// Marks the table as a Snowflake hybrid table.
        /// </summary>
        public static TableBuilder<TEntity> IsHybridTable<TEntity>(this TableBuilder<TEntity> tableBuilder, bool hybrid = true) where TEntity : class
        {
            tableBuilder.Metadata.SetAnnotation(HybridTableAnnotation, hybrid);
            return tableBuilder;
        }
    }

    public static class SnowflakeIndexBuilderExtensions
    {
        private const string IncludeAnnotation = "Snowflake:Include";

        /// <summary>
        /// Records the non-key columns the index includes.
        /// </summary>
        public static IndexBuilder<TEntity> IncludeProperties<TEntity>(this IndexBuilder<TEntity> indexBuilder, Expression<Func<TEntity, object>> includeExpression)
        {
            var names = includeExpression.Body is NewExpression newExpression
                ? newExpression.Members.Select(m => m.Name).ToArray()
                : [((MemberExpression)(includeExpression.Body is UnaryExpression unary ? unary.Operand : includeExpression.Body)).Member.Name];
            indexBuilder.Metadata.SetAnnotation(IncludeAnnotation, names);
            return indexBuilder;
        }
    }
}
