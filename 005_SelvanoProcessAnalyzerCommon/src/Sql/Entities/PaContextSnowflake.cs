/*
 * Adapts the shared PaContext model to a Snowflake database. The base configuration runs first in
 * both OnConfiguring and OnModelCreating, and the settings here are layered on top of it. Each
 * entity configured here is stored as a hybrid table. Where an entity has an Id, its identity
 * column is seeded at 1000, and its date properties are pinned to explicit Snowflake timestamp
 * types. Migration history goes through a nested repository, which adds the shared history-table
 * configuration after the Snowflake provider's defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Snowflake.EntityFrameworkCore;
using Snowflake.EntityFrameworkCore.Migrations.Internal;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities;

public class PaContextSnowflake : PaContext
{
    public PaContextSnowflake(DbContextOptions<PaContextSnowflake> options) :base(options){}
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
        // EF Core resolves IHistoryRepository when migrations read or write the history table, so
        // this swap makes them use PaHistoryRepository instead of the provider's default.
        optionsBuilder.ReplaceService<IHistoryRepository, PaHistoryRepository>();
    }
    public override string? ExtendConnectionString(string? secondaryConnectionString)
    {
        // The secondary connection string is ignored, and the result is the connection string this
        // context was built with.
        return Database.GetConnectionString();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base model is built first, so the later fluent calls below override any base setting
        // for the same property.
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<DbDashboard>(entity =>
        {
            // Snowflake hybrid tables are row-oriented and enforce primary keys, which suits these
            // small, frequently updated entity tables.
            entity.ToTable(t => t.IsHybridTable());
            // With a seed of 1000 and the default increment of 1, the first inserted row gets Id
            // 1000 and the next gets 1001.
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            // TIMESTAMP_NTZ keeps the wall-clock value with no time zone, so a DateTime is stored
            // and read back unchanged, whatever the session time zone.
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbFilter>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbKeyValueStore>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbRole>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbRolePermission>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbUserAttribute>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbUserGroup>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbUserRole>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
        });

        modelBuilder.Entity<DbIntegrationTable>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastImportDate).HasColumnType("TIMESTAMP_NTZ");
            // Unlike the other dates, this one uses TIMESTAMP_LTZ. It is stored as an instant and
            // displayed in the Snowflake session's time zone.
            entity.Property(x => x.LastChangeCommitDate).HasColumnType("TIMESTAMP_LTZ");
        });

        modelBuilder.Entity<DbModel>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastImportDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.ArchivedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbModelAttribute>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbOperationStatus>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            // The start, end and polling times all use the same zone-less type, so comparisons
            // between them are not affected by session settings.
            entity.Property(x => x.StartTime).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.EndTime).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastPollingTime).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbProject>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.DeletedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbScript>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastModifiedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbScriptLog>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.StartTime).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.EndTime).HasColumnType("TIMESTAMP_NTZ");
            // The static form of the Snowflake extension creates index PA_SCRIPT_LOG_TYPE on Type
            // and carries the listed columns in it, so lookups by log type can read those fields
            // from the index.
            SnowflakeIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => e.Type, "PA_SCRIPT_LOG_TYPE"),
                x => new { x.ScriptId, x.StartTime, x.EndTime, x.Result, x.OperationId });
        });

        modelBuilder.Entity<DbSession>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.CreatedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.FinishedDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.LastAccess).HasColumnType("TIMESTAMP_NTZ");
            // The database fills SessionId with UUID_STRING() on insert. Because the before-save
            // behavior is Ignore, any value set on a new entity is left out of the INSERT, and EF
            // reads the generated value back after saving.
            entity.Property(e => e.SessionId).HasDefaultValueSql("UUID_STRING()").ValueGeneratedOnAdd().Metadata.SetBeforeSaveBehavior(PropertySaveBehavior.Ignore);
        });

        modelBuilder.Entity<DbUser>(entity =>
        {
            entity.ToTable(t => t.IsHybridTable());
            entity.Property(x => x.Id).UseIdentityColumn(1000);
            entity.Property(x => x.LastLoginDate).HasColumnType("TIMESTAMP_NTZ");
            entity.Property(x => x.BlockedDate).HasColumnType("TIMESTAMP_NTZ");
        });

        modelBuilder.Entity<DbConfiguration>(entity =>
        {
            // Only the table kind is set here, so the key and column setup for this entity stays
            // as the base model defines it.
            entity.ToTable(t => t.IsHybridTable());
        });
    }

    /// <summary>
    /// This repository is private and is reached only through the ReplaceService call in
    /// OnConfiguring.
    /// </summary>
    private class PaHistoryRepository : SnowflakeHistoryRepository
    {
        public PaHistoryRepository(HistoryRepositoryDependencies dependencies) : base(dependencies){}

        protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
        {
            base.ConfigureTable(history);
            // The shared ConfigureHistoryTable runs after the Snowflake defaults, so its settings
            // take precedence for the history table.
            ConfigureHistoryTable(history);
        }
    }
}
