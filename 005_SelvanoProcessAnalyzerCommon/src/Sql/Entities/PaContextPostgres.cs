/*
 * Adapts the shared PaContext model to PostgreSQL through Npgsql. During configuration it swaps
 * the migration history repository for a subclass that adds PaContext's own history-table settings
 * to the Npgsql defaults. During model building it keeps the base model and then changes date
 * columns to PostgreSQL timestamp types. It also quotes the column names in one filtered unique
 * index, adds covering indexes for script logs, and lets the database generate session ids and
 * user timestamps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.Internal;

namespace Selvano.ProcessAnalyzer.Common.Sql.Entities
{
	public class PaContextPostgres : PaContext
{
	private class PaHistoryRepository : NpgsqlHistoryRepository
	{
		public PaHistoryRepository(HistoryRepositoryDependencies dependencies) : base(dependencies) { }

		protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
		{
			base.ConfigureTable(history);
			// This runs after the Npgsql defaults, so where ConfigureHistoryTable sets the same
			// column or table option, its setting takes precedence.
			ConfigureHistoryTable(history);
		}
	}

	public PaContextPostgres(DbContextOptions<PaContextPostgres> options) : base(options) { }

	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
	{
		base.OnConfiguring(optionsBuilder);
		// The replacement is made after the base configuration, so migrations resolve
		// PaHistoryRepository whenever they read or write the history table.
		optionsBuilder.ReplaceService<IHistoryRepository, PaHistoryRepository>();
	}

	public override string ExtendConnectionString(string secondaryConnectionString)
	{
		// The secondary connection string is ignored, and the result is always this context's own
		// connection string.
		return Database.GetConnectionString();
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// The base mappings come first, so the column types and indexes below override them for
		// PostgreSQL only.
		base.OnModelCreating(modelBuilder);

		/* NOTE: Generating this based on the EF .cs classes doesn't know about the postgres functions */
		modelBuilder.Entity<DbDashboard>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");
		});

		modelBuilder.Entity<DbFilter>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");
		});


		modelBuilder.Entity<DbIntegrationTable>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastImportDate).HasColumnType("timestamp without time zone");

			// This is the only property in this context mapped to timestamp with time zone; every
			// other date column here has no time zone.
			entity.Property(e => e.LastChangeCommitDate).HasColumnType("timestamp with time zone");
		});

		modelBuilder.Entity<DbModel>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastImportDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.ArchivedDate).HasColumnType("timestamp without time zone");

			// The unique name index's filter, quoted for PostgreSQL.
			entity.HasIndex(e => new { e.ProjectId, e.Name }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
				.HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");
		});

		modelBuilder.Entity<DbModelAttribute>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");
		});

		modelBuilder.Entity<DbOperationStatus>(entity =>
		{
			entity.Property(e => e.StartTime).HasColumnType("timestamp without time zone");

			entity.Property(e => e.EndTime).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastPollingTime).HasColumnType("timestamp without time zone");
		});

		modelBuilder.Entity<DbProject>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.DeletedDate).HasColumnType("timestamp without time zone");
		});

		modelBuilder.Entity<DbScript>(entity =>
		{
			entity.Property(e => e.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.LastModifiedDate).HasColumnType("timestamp without time zone");
		});

		modelBuilder.Entity<DbScriptLog>(entity =>
		{
			entity.Property(e => e.StartTime).HasColumnType("timestamp without time zone");

			entity.Property(e => e.EndTime).HasColumnType("timestamp without time zone");

			/* NOTE: Original constraint defined was UNIQUE, but those can't contain INCLUDE in PostgreSQL */
			NpgsqlIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => e.Type, "PA_SCRIPT_LOG_TYPE"),
				x => new
				{
					x.ScriptId,
					x.StartTime,
					x.EndTime,
					x.Result,
					x.OperationId,
				});

			// INCLUDE columns are stored in the index but are not part of its key, so they do not
			// change its ordering. A lookup by script, type and id can then read flags, times and
			// operation from the index alone.
			NpgsqlIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => new { e.ScriptId, e.Type, e.Id }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID"),
				x => new
				{
					x.Flags,
					x.StartTime,
					x.EndTime,
					x.OperationId,
				});

			NpgsqlIndexBuilderExtensions.IncludeProperties(entity.HasIndex(e => new { e.StartTime, e.Id }, "PA_SCRIPT_LOG_START_TIME_ID"),
				x => new
				{
					x.ScriptId,
					x.Type,
					x.Flags,
					x.EndTime,
					x.UserId,
				});
		});

		modelBuilder.Entity<DbSession>(entity =>
		{
			entity.Property(x => x.CreatedDate).HasColumnType("timestamp without time zone");

			entity.Property(x => x.FinishedDate).HasColumnType("timestamp without time zone");

			entity.Property(x => x.LastAccess).HasColumnType("timestamp without time zone");

			// The database fills SessionId with gen_random_uuid() on insert. The Ignore
			// before-save behavior keeps Entity Framework from sending any value already set on
			// the entity, so the generated value is always the one used.
			entity.Property(e => e.SessionId)
				.ValueGeneratedOnAdd()
				.HasDefaultValueSql("gen_random_uuid()")
				.Metadata
				.SetBeforeSaveBehavior(Microsoft.EntityFrameworkCore.Metadata.PropertySaveBehavior.Ignore);

		});

		modelBuilder.Entity<DbUser>(entity =>
		{
			entity.Property(e => e.LastLoginDate).HasColumnType("timestamp without time zone");

			entity.Property(e => e.BlockedDate).HasColumnType("timestamp without time zone");

			// With a SQL default in place, Entity Framework leaves CreatedDate out of the insert
			// while it still holds the DateTime default. The database then stores
			// CURRENT_TIMESTAMP, converted in the session time zone.
			entity.Property(e => e.CreatedDate)
				.HasDefaultValueSql("CURRENT_TIMESTAMP")
				.HasColumnType("timestamp without time zone");

			// CURRENT_TIMESTAMP is fixed for the length of a transaction, so a new row with
			// neither date set gets equal creation and modification stamps.
			entity.Property(e => e.LastModifiedDate)
				.HasDefaultValueSql("CURRENT_TIMESTAMP")
				.HasColumnType("timestamp without time zone");
		});
	}
}
}
