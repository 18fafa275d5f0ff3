/*
 * Defines the shared Entity Framework context for the metadata tables and leaves connection-string
 * handling to provider-specific subclasses. It exposes one DbSet per entity, plus composed queries
 * that keep only filters and models that are not deleted. A static factory gets the concrete
 * provider context from application settings. The save overrides run Validate before anything is
 * written.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
    /// <summary>
    /// Abstract Entity Framework DbContext for PA metadata entities.
    /// Derived classes are provider-specific and must implement ExtendConnectionString.
    /// </summary>
    public abstract partial class PaContext : DbContext
    {
        /// <summary>
        /// Name of the migration history table. ConfigureHistoryTable renames that table's columns.
        /// </summary>
        internal const string HistoryTable = "PA_MIGRATION_HISTORY";

        public abstract string ExtendConnectionString(string secondaryConnectionString);

        public DbSet<DbModelAttribute> ModelAttributes { get; set; }

        public DbSet<DbDashboard> Dashboards { get; set; }

        public DbSet<DbUserAttribute> UserAttributes { get; set; }

        public DbSet<DbUser> Users { get; set; }

        public DbSet<DbRole> Roles { get; set; }

        public DbSet<DbRolePermission> RolePermissions { get; set; }

        public DbSet<DbConfiguration> Configuration { get; set; }

        public DbSet<DbKeyValueStore> KeyValueStore { get; set; }

        public DbSet<DbIntegrationTable> IntegrationTables { get; set; }

        public DbSet<DbOAuthToken> OAuthTokens { get; set; }

        public DbSet<DbScript> Scripts { get; set; }

        public DbSet<DbScriptLog> ScriptLogs { get; set; }

        public DbSet<DbOperationStatus> OperationStatuses { get; set; }

        public DbSet<DbProject> Projects { get; set; }

        public DbSet<DbModel> Models { get; set; }

        public DbSet<DbFilter> Filters { get; set; }

        public DbSet<DbUserGroup> UserGroups { get; set; }

        public DbSet<DbUserRole> UserRoles { get; set; }

        public DbSet<DbSession> Sessions { get; set; }

        /// <summary>
        /// Returns all filters with their parent model (joined in SQL)
        /// for filters on models that are currently active.
        /// </summary>
        public IQueryable<DbFilter> ActiveFilters =>
            from filter in Filters.Include(x => x.Model)
            join model in ActiveModels on filter.ModelId equals model.Id
            select filter;

        /// <summary>
        /// Returns models which are currently active
        /// (belong to a project, and neither the model nor its project has been deleted).
        /// </summary>
        public IQueryable<DbModel> ActiveModels =>
            Models.Where(x => x.Project != null && (x.Flags & DbModel.Flag.IsDeleted) == 0 && ((x.Project.Flags ?? 0) & DbProject.Flag.IsDeleted) == 0);

        /// <summary>
        /// Derived provider contexts pass in options already configured for their database, and
        /// DbContext receives them unchanged.
        /// </summary>
        protected PaContext(DbContextOptions options)
            : base(options)
        {
        }

        /// <summary>
        /// The concrete subclass is not picked here. The DatabaseConnectionFactory held in
        /// application settings builds it for the given connection string.
        /// </summary>
        internal static PaContext CreateContextForConnectionString(string connectionString)
        {
            return Properties.Settings.Default.DatabaseConnectionFactory.CreateMetadataEntityFrameworkContext(connectionString);
        }

        /// <summary>
        /// Maps the HistoryRow migration id and EF product version to the MH_ID and MH_EF_VERSION
        /// column names.
        /// </summary>
        internal static void ConfigureHistoryTable(EntityTypeBuilder<HistoryRow> history)
        {
            history.Property(h => h.MigrationId).HasColumnName("MH_ID");
            history.Property(h => h.ProductVersion).HasColumnName("MH_EF_VERSION");
        }

        public override int SaveChanges()
        {
            // Validate runs first, so if it throws, base.SaveChanges is never reached and nothing
            // is written.
            Validate();
            return base.SaveChanges();
        }

        public override System.Threading.Tasks.Task<int> SaveChangesAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            // Validate runs synchronously, before the asynchronous save task is created, so a
            // failure throws straight to the caller.
            Validate();
            return base.SaveChangesAsync(cancellationToken);
        }
    }
}
