/*
 * SQL Server variant of the shared PaContext model, used by Entity Framework Core. Options come
 * from the static InitializeDbContextOptions, and OnConfiguring swaps in a history repository so
 * that the migrations history table also gets the shared PaContext configuration. OnModelCreating
 * runs the base mapping first and then overrides it with SQL Server column types, covering
 * indexes, database defaults and seed rows for a RunScripts role. ExtendConnectionString merges
 * this context's connection string into a supplied one.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.SqlServer.Migrations.Internal;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
    /// <summary>
    /// Process Analyzer database context for SQL Server database
    /// </summary>
    public class PaContextSqlServer : PaContext
    {
        /// <summary>
        /// Process-wide switch, read only when InitializeDbContextOptions runs, so changing it
        /// affects only options built afterwards.
        /// </summary>
        public static bool EnableRetryOnFailureStrategy = true;

        /// <summary>
        /// Typed options let the SQL Server provider configuration for this context stay separate
        /// from other PaContext variants.
        /// </summary>
        public PaContextSqlServer(DbContextOptions<PaContextSqlServer> options)
            : base(options)
        {
        }

        /// <summary>
        /// Configure options
        /// </summary>
        /// <param name="optionsBuilder"></param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Base configuration runs first; the service replacement then applies on top of
            // whatever the base set up.
            base.OnConfiguring(optionsBuilder);
            // Makes EF create PaHistoryRepository, which applies PaContext.ConfigureHistoryTable
            // to the migrations history table instead of the plain SQL Server default.
            optionsBuilder.ReplaceService<IHistoryRepository, PaHistoryRepository>();
        }

        /// <summary>
        /// Initialize db context options
        /// </summary>
        /// <param name="optionsBuilder"></param>
        internal static void InitializeDbContextOptions(SqlServerDbContextOptionsBuilder optionsBuilder)
        {
            // The history table name comes from HistoryTable, so migrations read and write
            // applied-migration rows there.
            optionsBuilder.MigrationsHistoryTable(HistoryTable);
            // Timeout is in seconds; when CoreInterface.Instance is null, or yields no value, it
            // falls back to 300 seconds.
            optionsBuilder.CommandTimeout(CoreInterface.Instance?.QueryTimeout ?? 300);
            // With retries on, EF Core's retrying strategy does not accept user-started
            // transactions directly; such work must run through
            // Database.CreateExecutionStrategy().
            if (EnableRetryOnFailureStrategy)
            {
                // Configure transient failure retry strategy.
                // This prevent failure in case of temporary unavailability of the database (eg: when running inside of a Kubernetes pod)
                optionsBuilder.EnableRetryOnFailure();
            }
        }

        /// <summary>
        /// When creating a new connection string for a concrete database by overriding default and PROCESS_ANALYZER_DB_CONNECTION_STRING
        /// connection string by the values defined in previous version of the application (increasing compatibility with former versions),
        /// the user and password could be missing, this method extends connection string from database with information obtained from
        /// connection string provided
        /// </summary>
        /// <param name="secondaryConnectionString"></param>
        /// <returns></returns>
        public override string ExtendConnectionString(string secondaryConnectionString)
        {
            // Try first obtain connection string from database (connection string from PROCESS_ANALYZER_DB_CONNECTION_STRING will be used if database is not available)
            var currentConnectionString = Database.GetConnectionString() ?? secondaryConnectionString;
            // Parses the preferred connection string, either this context's own or the secondary
            // one when the context has none.
            var builder = new SqlConnectionStringBuilder(currentConnectionString);
            // The secondary string is the base of the result, so keys that appear only there, such
            // as missing credentials, survive.
            var builderSecondary = new SqlConnectionStringBuilder(secondaryConnectionString); // Result
            // Copy Persist Security Info, User ID and Password if this information does not exist in main connection string
            foreach (KeyValuePair<string, object> kvp in builder)
                builderSecondary[kvp.Key] = kvp.Value;

            // Any key set in both strings takes the preferred value: for example, current Server=A
            // and secondary Server=X give Server=A.
            return builderSecondary.ConnectionString;
        }

        /// <summary>
        /// Creation of data model
        /// </summary>
        /// <param name="modelBuilder">Model builder</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Default collation for any string in the database
            modelBuilder.UseCollation("SQL_Latin1_General_CP1_CI_AS");

            // Base mapping must run before the overrides below, because later fluent calls on the
            // same property replace earlier ones.
            base.OnModelCreating(modelBuilder);

            /*
             *  Data types overrides for SQL SERVER
             */
            modelBuilder.Entity<DbDashboard>(entity =>
            {
                // SQL Server datetime stores values rounded to about 3.33 ms, starting from the
                // year 1753, so finer times lose precision on save.
                entity.Property(x => x.CreatedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                    .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbFilter>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                    .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbIntegrationTable>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastImportDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastChangeCommitDate)
                    .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbModel>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastImportDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.ArchivedDate)
                    .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbModelAttribute>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                      .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbOperationStatus>(entity =>
            {
                entity.Property(x => x.StartTime)
                      .HasColumnType("datetime");

                entity.Property(x => x.EndTime)
                      .HasColumnType("datetime");

                entity.Property(x => x.LastPollingTime)
                      .HasColumnType("datetime");

                // Name is stored as legacy ntext rather than nvarchar, so it cannot be indexed or
                // compared with "=" in SQL.
                entity.Property(x => x.Name)
                      .HasColumnType("ntext");
            });

            modelBuilder.Entity<DbProject>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                    .HasColumnType("datetime");

                entity.Property(x => x.DeletedDate)
                    .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbScript>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.LastModifiedDate)
                      .HasColumnType("datetime");
            });

            modelBuilder.Entity<DbScriptLog>(entity =>
            {
                entity.Property(x => x.StartTime)
                      .HasColumnType("datetime");

                entity.Property(x => x.EndTime)
                      .HasColumnType("datetime");

                // The INCLUDE columns are stored in the index leaf, so queries filtering on Type
                // and reading only these columns need no lookup into the table.
                SqlServerIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => e.Type, "PA_SCRIPT_LOG_TYPE"),
                      x => new
                      {
                          x.ScriptId,
                          x.StartTime,
                          x.EndTime,
                          x.Result,
                          x.OperationId
                      });

                // Key order ScriptId, Type, Id suits lookups by script, then type, ordered by Id.
                SqlServerIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => new { e.ScriptId, e.Type, e.Id }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID"),
                      x => new
                      {
                          x.Flags,
                          x.StartTime,
                          x.EndTime,
                          x.OperationId
                      });

                // Supports time-ordered scans of the log by StartTime, with Id breaking ties.
                SqlServerIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => new { e.StartTime, e.Id }, "PA_SCRIPT_LOG_START_TIME_ID"),
                      x => new
                      {
                          x.ScriptId,
                          x.Type,
                          x.Flags,
                          x.EndTime,
                          x.UserId
                      });
            });

            // Besides the datetime types, SessionId gets NEWID() from the server on insert; any
            // value set in code is left out of the INSERT.
            modelBuilder.Entity<DbSession>(entity =>
            {
                entity.Property(x => x.CreatedDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.FinishedDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.LastAccess)
                      .HasColumnType("datetime");

                // For The users table we are using GUID as session id to avoid dictionary attacks and possible collisions with IIS guid hash routine
                // https://stackoverflow.com/questions/11231560/is-it-possible-that-two-different-byte-arrays-return-the-same-guid-using-partten
                // need to prevent attachment issues, because the default value is by SQL server
                entity.Property(e => e.SessionId)
                      .HasDefaultValueSql("NEWID()")
                      .ValueGeneratedOnAdd()
                      .Metadata
                      .SetBeforeSaveBehavior(PropertySaveBehavior.Ignore);
            });

            // With HasDefaultValueSql, EF omits CreatedDate and LastModifiedDate from the INSERT
            // when they hold the CLR default, so GETDATE() on the server fills them.
            modelBuilder.Entity<DbUser>(entity =>
            {
                entity.Property(x => x.LastLoginDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.BlockedDate)
                      .HasColumnType("datetime");

                entity.Property(x => x.CreatedDate)
                      .HasColumnType("datetime")
                      .HasDefaultValueSql("GETDATE()");

                entity.Property(x => x.LastModifiedDate)
                      .HasColumnType("datetime")
                      .HasDefaultValueSql("GETDATE()");
            });

            modelBuilder.Entity<DbUserAttribute>(entity =>
            {
                // Shadow properties have no CLR member and are reached through the EF change
                // tracker or EF.Property; the object-typed value maps to sql_variant.
                entity.Property<object>("UAT_VALUE")
                      .HasColumnType("sql_variant");

                entity.Property<string>("UAT_VALUE_STRING");
            });

            /*
             *  Default administrative users only when database is created
             */

            int roleRunScriptsId = 3;

            // Seed rows need explicit key values even though Identity() marks Id as generated, so
            // the RunScripts role is seeded with Id 3.
            modelBuilder.Entity<DbRole>(entity =>
            {
                entity.Property(x => x.Id).Identity();

                entity.HasData(new DbRole
                {
                    Id = roleRunScriptsId,
                    Name = "RunScripts",
                    Flags = (int)DbRoleFlags.SystemRole
                });
            });

            modelBuilder.Entity<DbUserRole>(entity =>
            {
                // Seed link giving the user with Id 1 the RunScripts role, whose Id is 3.
                entity.HasData(new DbUserRole
                {
                    Id = 2,
                    UserId = 1,
                    RoleId = roleRunScriptsId
                });
            });

            modelBuilder.Entity<DbRolePermission>(entity =>
            {

                entity.Property(x => x.Id).Identity();

                // The constraint has no cascade, so deleting a role that still has permission rows
                // is rejected by the database unless those rows are removed first.
                entity.HasOne(x => x.Role)
                      .WithMany(x => x.RolePermissions)
                      .HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE")
                      .OnDelete(DeleteBehavior.NoAction);

                entity.HasIndex(e => e.RoleId, "PA_ROLE_PERMISSION_ROLE_ID");

                // Collects the Ids of any permission rows already seeded, for example by the base
                // mapping, which ran earlier; a non-int Id counts as 0.
                int[] seedIds = entity.Metadata.GetSeedData()
                                               .Select(x => x["Id"] is int id ? id : 0)
                                               .ToArray();
                // With existing seed Ids 1 to 5, lastId is 5 and the new permission gets 6; with
                // none, it gets 1, so seed keys never collide.
                int lastId = seedIds.Length != 0 ? seedIds.Max() : 0;

                entity.HasData(
                    new DbRolePermission
                    {
                        Id = ++lastId,
                        RoleId = roleRunScriptsId,
                        Permission = PermissionType.RunScripts
                    }
                );
            });
        }

        /// <summary>
        /// Nested so that only this context's OnConfiguring can install it.
        /// </summary>
        private class PaHistoryRepository : SqlServerHistoryRepository
        {
            public PaHistoryRepository(HistoryRepositoryDependencies dependencies)
                : base(dependencies)
            {
            }

            protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
            {
                base.ConfigureTable(history);
                // SQL Server defaults are applied first, then the shared PaContext adjustments
                // override them.
                PaContext.ConfigureHistoryTable(history);
            }
        }

    }
}
