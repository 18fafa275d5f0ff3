/*
 * Moves the configuration table from a surrogate identity key to a primary key on its key column,
 * and records the entity model that results. Up runs two SQL commands in order. The first either
 * rebuilds the table with one row per key or alters it in place, and the second settles the
 * primary key on CFG_KEY. Down rebuilds the table with a fresh CFG_ID identity column, then
 * restores that key and the non-unique key index. Many steps test the system catalog first, so
 * work that is already done is skipped. BuildTargetModel describes every mapped entity once this
 * migration is applied.
 */
#pragma warning disable CS8981
namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    using System;
    using Selvano.ProcessAnalyzer.Common.Sql.Entities;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20260603072754_B-09036-configuration-key")]
    public class B09036configurationkey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Picks one of two routes. If any CFG_KEY is null or shared by several rows, no
            // primary key can go on CFG_KEY, so the table is rebuilt: a one-time backup copy (kept
            // afterwards), one row per non-null key into a fresh table, then drop and rename.
            // Example: (CFG_ID 3,'A','x'), (5,'A','y'), (7,'B','z') leave A='y' and B='z'.
            // Otherwise the table is changed in place. A PK_PA_CONFIGURATION on another table is
            // renamed first, because constraint names are unique within a schema and the second
            // command adds a key with that name.
            migrationBuilder.Sql(@"
IF EXISTS (
    SELECT 1
    FROM [PA_CONFIGURATION]
    WHERE [CFG_KEY] IS NULL
)
OR EXISTS (
    SELECT 1
    FROM [PA_CONFIGURATION]
    WHERE [CFG_KEY] IS NOT NULL
    GROUP BY [CFG_KEY]
    HAVING COUNT(*) > 1
)
BEGIN
    -- Each CFG_ID reference is guarded at runtime by a sys.columns existence check
    -- so that schema-drifted databases (CFG_ID already removed) are handled safely.
    -- EXEC is still used for the CFG_ID paths to defer compile-time name resolution.
    IF OBJECT_ID(N'[PA_CONFIGURATION_BACKUP_20260603072754_B-09036-configuration-key]') IS NULL
    BEGIN
        IF EXISTS (
            SELECT 1
            FROM [sys].[columns]
            WHERE [name] = N'CFG_ID'
              AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
        )
        BEGIN
            EXEC(N'
                SELECT [CFG_ID], [CFG_KEY], [CFG_VALUE]
                INTO [PA_CONFIGURATION_BACKUP_20260603072754_B-09036-configuration-key]
                FROM [PA_CONFIGURATION]
            ');
        END
        ELSE
        BEGIN
            -- CFG_ID is absent; back up only the columns that exist.
            SELECT [CFG_KEY], [CFG_VALUE]
            INTO [PA_CONFIGURATION_BACKUP_20260603072754_B-09036-configuration-key]
            FROM [PA_CONFIGURATION];
        END
    END

    IF OBJECT_ID(N'[PA_CONFIGURATION_B09036_TMP]') IS NOT NULL
        DROP TABLE [PA_CONFIGURATION_B09036_TMP];

    CREATE TABLE [PA_CONFIGURATION_B09036_TMP]
    (
        [CFG_KEY] nvarchar(440) NOT NULL,
        [CFG_VALUE] nvarchar(max) NULL
    );

    -- When CFG_ID is present, keep the most-recently-inserted row per key (highest CFG_ID).
    -- When CFG_ID is absent (schema drift), fall back to MIN(CFG_VALUE) as a deterministic,
    -- order-agnostic representative row per key; no dynamic SQL needed in that path.
    IF EXISTS (
        SELECT 1
        FROM [sys].[columns]
        WHERE [name] = N'CFG_ID'
          AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
    )
    BEGIN
        EXEC(N'
            WITH ranked AS
            (
                SELECT
                    [CFG_KEY],
                    [CFG_VALUE],
                    ROW_NUMBER() OVER (PARTITION BY [CFG_KEY] ORDER BY [CFG_ID] DESC) AS rn
                FROM [PA_CONFIGURATION]
                WHERE [CFG_KEY] IS NOT NULL
            )
            INSERT INTO [PA_CONFIGURATION_B09036_TMP] ([CFG_KEY], [CFG_VALUE])
            SELECT [CFG_KEY], [CFG_VALUE]
            FROM ranked
            WHERE rn = 1
        ');
    END
    ELSE
    BEGIN
        INSERT INTO [PA_CONFIGURATION_B09036_TMP] ([CFG_KEY], [CFG_VALUE])
        SELECT [CFG_KEY], MIN([CFG_VALUE])
        FROM [PA_CONFIGURATION]
        WHERE [CFG_KEY] IS NOT NULL
        GROUP BY [CFG_KEY];
    END

    DROP TABLE [PA_CONFIGURATION];

    EXEC sp_rename N'[PA_CONFIGURATION_B09036_TMP]', N'PA_CONFIGURATION';
END
ELSE
BEGIN
    IF EXISTS (
        SELECT 1
        FROM [sys].[key_constraints]
        WHERE [name] = N'PK_PA_CONFIGURATION'
          AND [parent_object_id] <> OBJECT_ID(N'[PA_CONFIGURATION]')
    )
    BEGIN
        EXEC sp_rename 'PK_PA_CONFIGURATION', 'PK_PA_CONFIGURATION_1';
    END

    -- Only drop the PK when it is still the old identity-based constraint on CFG_ID,
    -- not when it has already been switched to CFG_KEY (migration re-run guard).
    IF EXISTS (
        SELECT 1
        FROM [sys].[key_constraints] kc
        JOIN [sys].[index_columns]   ic ON ic.[object_id]  = kc.[parent_object_id]
                                       AND ic.[index_id]   = kc.[unique_index_id]
        JOIN [sys].[columns]          c ON  c.[object_id]  = ic.[object_id]
                                       AND  c.[column_id]  = ic.[column_id]
        WHERE kc.[name]              = N'PK_PA_CONFIGURATION'
          AND kc.[parent_object_id]  = OBJECT_ID(N'[PA_CONFIGURATION]')
          AND  c.[name]              = N'CFG_ID'
    )
    BEGIN
        ALTER TABLE [PA_CONFIGURATION] DROP CONSTRAINT [PK_PA_CONFIGURATION];
    END

    IF EXISTS (
        SELECT 1
        FROM [sys].[indexes]
        WHERE [name] = N'PA_CONFIGURATION_KEY'
          AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
    )
    BEGIN
        DROP INDEX [PA_CONFIGURATION_KEY] ON [PA_CONFIGURATION];
    END

    IF EXISTS (
        SELECT 1
        FROM [sys].[columns]
        WHERE [name] = N'CFG_KEY'
          AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
          AND [is_nullable] = 1
    )
    BEGIN
        ALTER TABLE [PA_CONFIGURATION] ALTER COLUMN [CFG_KEY] nvarchar(440) NOT NULL;
    END

    IF EXISTS (
        SELECT 1
        FROM [sys].[columns]
        WHERE [name] = N'CFG_ID'
          AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
    )
    BEGIN
        ALTER TABLE [PA_CONFIGURATION] DROP COLUMN [CFG_ID];
    END
END
");
            // Runs as a separate command after the first, so it sees the table in whichever shape
            // that command left, including a rebuilt table with no key at all. A primary key
            // counts as wrong when any of its columns is not CFG_KEY. For a composite key on
            // (CFG_KEY, CFG_ID), the join returns a row for CFG_ID and the key is dropped; Step 2
            // then finds no key on CFG_KEY and adds PK_PA_CONFIGURATION. QUOTENAME brackets the
            // looked-up name, so unusual characters in it cannot break the dynamic statement. A
            // key already on CFG_KEY alone is left untouched, so running this again changes
            // nothing.
            migrationBuilder.Sql(@"
-- Step 1: drop any existing PK whose key column is not CFG_KEY (schema drift guard).
-- The constraint name is resolved at runtime because it may have been renamed.
-- QUOTENAME result is captured in a variable first: EXEC(expr) only accepts string
-- variables and literals in its concatenation, not inline function calls.
DECLARE @wrongPkName  sysname;
DECLARE @dropPkSql    nvarchar(500);
SELECT @wrongPkName = kc.[name]
FROM [sys].[key_constraints] kc
JOIN [sys].[index_columns]   ic ON ic.[object_id] = kc.[parent_object_id]
							   AND ic.[index_id]  = kc.[unique_index_id]
JOIN [sys].[columns]          c ON  c.[object_id] = ic.[object_id]
							   AND  c.[column_id] = ic.[column_id]
WHERE kc.[parent_object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
  AND kc.[type]             = N'PK'
  AND  c.[name]            <> N'CFG_KEY';

IF @wrongPkName IS NOT NULL
BEGIN
	SET @dropPkSql = N'ALTER TABLE [PA_CONFIGURATION] DROP CONSTRAINT ' + QUOTENAME(@wrongPkName);
	EXEC(@dropPkSql);
END

-- Step 2: add the required PK on CFG_KEY only when none already exists.
IF NOT EXISTS (
	SELECT 1
	FROM [sys].[key_constraints] kc
	JOIN [sys].[index_columns]   ic ON ic.[object_id] = kc.[parent_object_id]
								   AND ic.[index_id]  = kc.[unique_index_id]
	JOIN [sys].[columns]          c ON  c.[object_id] = ic.[object_id]
								   AND  c.[column_id] = ic.[column_id]
	WHERE kc.[parent_object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
	  AND kc.[type]             = N'PK'
	  AND  c.[name]             = N'CFG_KEY'
)
BEGIN
	ALTER TABLE [PA_CONFIGURATION] ADD CONSTRAINT [PK_PA_CONFIGURATION] PRIMARY KEY ([CFG_KEY]);
END
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down goes through a helper table so that CFG_ID, an identity column, is filled in a
            // known order. The helper insert orders by CFG_KEY and the final insert orders by the
            // helper's CFG_ID, so ids follow key order: keys 'C','A','B' become A=1, B=2, C=3 in
            // the newly created table. The CFG_ID values held before Up are not recovered, and the
            // backup table Up may have made is never read. CFG_KEY ends up nullable, and
            // PA_CONFIGURATION_KEY is recreated as a plain non-unique index, so the table accepts
            // duplicate keys again.
            migrationBuilder.Sql(@"
-- Phase 1: copy data from PA_CONFIGURATION (CFG_KEY-keyed) into the helper table.
-- Skipped entirely if CFG_ID already exists on PA_CONFIGURATION, which means
-- this phase completed on a previous run.
IF NOT EXISTS (
	SELECT 1
	FROM [sys].[columns]
	WHERE [name] = N'CFG_ID'
	  AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
)
BEGIN
	-- Drop any leftover helper table from a previous failed run.
	IF OBJECT_ID(N'[PA_CONFIGURATION_B09036_DOWN]') IS NOT NULL
		DROP TABLE [PA_CONFIGURATION_B09036_DOWN];

	CREATE TABLE [PA_CONFIGURATION_B09036_DOWN]
	(
		[CFG_ID] int IDENTITY(1, 1) NOT NULL,
		[CFG_KEY] nvarchar(440) NULL,
		[CFG_VALUE] nvarchar(max) NULL
	);

	INSERT INTO [PA_CONFIGURATION_B09036_DOWN] ([CFG_KEY], [CFG_VALUE])
	SELECT [CFG_KEY], [CFG_VALUE]
	FROM [PA_CONFIGURATION]
	ORDER BY [CFG_KEY];

	DROP TABLE [PA_CONFIGURATION];
END

-- Phase 2: (re-)create PA_CONFIGURATION with the old CFG_ID identity column if absent,
-- then populate it from the helper table only when it is still empty.
IF OBJECT_ID(N'[PA_CONFIGURATION]') IS NULL
BEGIN
	CREATE TABLE [PA_CONFIGURATION]
	(
		[CFG_ID] int IDENTITY(1, 1) NOT NULL,
		[CFG_KEY] nvarchar(440) NULL,
		[CFG_VALUE] nvarchar(max) NULL
	);
END

IF NOT EXISTS (SELECT 1 FROM [PA_CONFIGURATION])
   AND OBJECT_ID(N'[PA_CONFIGURATION_B09036_DOWN]') IS NOT NULL
BEGIN
	INSERT INTO [PA_CONFIGURATION] ([CFG_KEY], [CFG_VALUE])
	SELECT [CFG_KEY], [CFG_VALUE]
	FROM [PA_CONFIGURATION_B09036_DOWN]
	ORDER BY [CFG_ID];
END

-- Phase 3: drop the helper table once PA_CONFIGURATION is populated.
IF OBJECT_ID(N'[PA_CONFIGURATION_B09036_DOWN]') IS NOT NULL
	DROP TABLE [PA_CONFIGURATION_B09036_DOWN];

-- Phase 4: restore the old identity-based PK and the non-unique index.
-- Step 4a: drop any existing PK whose key column is not CFG_ID (schema drift guard).
-- Mirrors the same pattern used in Batch 2 of Up() for the forward migration.
DECLARE @wrongDownPkName  sysname;
DECLARE @dropDownPkSql    nvarchar(500);
SELECT @wrongDownPkName = kc.[name]
FROM [sys].[key_constraints] kc
JOIN [sys].[index_columns]   ic ON ic.[object_id] = kc.[parent_object_id]
							   AND ic.[index_id]  = kc.[unique_index_id]
JOIN [sys].[columns]          c ON  c.[object_id] = ic.[object_id]
							   AND  c.[column_id] = ic.[column_id]
WHERE kc.[parent_object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
  AND kc.[type]             = N'PK'
  AND  c.[name]            <> N'CFG_ID';

IF @wrongDownPkName IS NOT NULL
BEGIN
	SET @dropDownPkSql = N'ALTER TABLE [PA_CONFIGURATION] DROP CONSTRAINT ' + QUOTENAME(@wrongDownPkName);
	EXEC(@dropDownPkSql);
END

-- Step 4b: if a CFG_ID PK already exists under a different name, rename it to
-- PK_PA_CONFIGURATION so that a subsequent Up() can locate and drop it by the
-- exact name its ELSE path checks for (kc.[name] = N'PK_PA_CONFIGURATION').
DECLARE @cfgIdPkName sysname;
SELECT @cfgIdPkName = kc.[name]
FROM [sys].[key_constraints] kc
JOIN [sys].[index_columns]   ic ON ic.[object_id] = kc.[parent_object_id]
							   AND ic.[index_id]  = kc.[unique_index_id]
JOIN [sys].[columns]          c ON  c.[object_id] = ic.[object_id]
							   AND  c.[column_id] = ic.[column_id]
WHERE kc.[parent_object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
  AND kc.[type]             = N'PK'
  AND  c.[name]             = N'CFG_ID'
  AND kc.[name]            <> N'PK_PA_CONFIGURATION';

IF @cfgIdPkName IS NOT NULL
	EXEC sp_rename @cfgIdPkName, N'PK_PA_CONFIGURATION';

-- Step 4c: add the required PK on CFG_ID only when none already exists on that column,
-- and only when CFG_ID is present as a column (schema drift guard).
IF NOT EXISTS (
	SELECT 1
	FROM [sys].[key_constraints] kc
	JOIN [sys].[index_columns]   ic ON ic.[object_id] = kc.[parent_object_id]
								   AND ic.[index_id]  = kc.[unique_index_id]
	JOIN [sys].[columns]          c ON  c.[object_id] = ic.[object_id]
								   AND  c.[column_id] = ic.[column_id]
	WHERE kc.[parent_object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
	  AND kc.[type]             = N'PK'
	  AND  c.[name]             = N'CFG_ID'
)
AND EXISTS (
	SELECT 1
	FROM [sys].[columns]
	WHERE [name]      = N'CFG_ID'
	  AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
)
BEGIN
	ALTER TABLE [PA_CONFIGURATION]
	ADD CONSTRAINT [PK_PA_CONFIGURATION] PRIMARY KEY ([CFG_ID]);
END

IF NOT EXISTS (
	SELECT 1
	FROM [sys].[indexes]
	WHERE [name] = N'PA_CONFIGURATION_KEY'
	  AND [object_id] = OBJECT_ID(N'[PA_CONFIGURATION]')
)
BEGIN
	CREATE INDEX [PA_CONFIGURATION_KEY]
	ON [PA_CONFIGURATION] ([CFG_KEY]);
END
");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the database collation the model expects, along with two annotations; 128 is
            // SQL Server's limit on identifier length. The named collation compares
            // case-insensitively. Where a column uses it, CFG_KEY values such as 'Timeout' and
            // 'TIMEOUT' compare equal: Up's duplicate check groups them as one key, and the
            // primary key on CFG_KEY refuses to hold both.
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "10.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes IDENTITY the model-wide default for generating numeric key values on SQL
            // Server. Each integer Id below also calls UseIdentityColumn explicitly. The
            // configuration entity's string key gets no generated value.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Configuration entries are keyed by their Key string alone. There is no Id property
            // and no identity column, which is the table shape both Up routes leave behind. EF
            // Core generates no values for string keys, so every new row needs its Key set before
            // saving. Inserting a Key that already exists fails on the primary key rather than
            // adding a second row, as a table keyed by CFG_ID would.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // Bounded at 440 characters. nvarchar stores two bytes per character, so a key
                    // takes at most 880 bytes and fits SQL Server's 900-byte limit for a clustered
                    // index key; an nvarchar(max) column could not be an index key at all. Up
                    // creates and alters CFG_KEY with exactly this type. The column is NOT NULL
                    // because key properties are required.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    // Value is unbounded and nullable and takes part in no index. On Up's route
                    // without CFG_ID, MIN over this column decides which duplicate survives: for
                    // values 'x' and 'y' under one key, 'x' is kept because it sorts first under
                    // the column's collation.
                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("CFG_VALUE");

                    // Naming the key PK_PA_CONFIGURATION keeps the model in step with the
                    // constraint the second Up command adds. Both Up and Down look constraints up
                    // by this exact name, so a model key with any other name would no longer match
                    // the database.
                    b.HasKey("Key")
                        .HasName("PK_PA_CONFIGURATION");

                    // The null schema leaves the table in the default schema, which is also where
                    // the unqualified table names in the SQL scripts above are looked up.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Seed rows are now identified by Key, since Key is the primary key. EF Core
                    // compares seed data between models by key value, so renaming a Key here shows
                    // up as a delete plus an insert, while a changed Value shows up as an update
                    // of that row. Every value is stored as a string, numbers and booleans
                    // included, and many entries seed an empty string.
                    b.HasData(
                        new
                        {
                            Key = "DatabaseBulkCopyTimeout",
                            Value = "600"
                        },
                        new
                        {
                            Key = "DatabaseBulkCopyBatchSize",
                            Value = "5000"
                        },
                        new
                        {
                            Key = "DatabaseAvailabilityMode",
                            Value = "0"
                        },
                        new
                        {
                            Key = "SessionIdleTimeout",
                            Value = "3600"
                        },
                        new
                        {
                            Key = "SessionMaximumDuration",
                            Value = "86400"
                        },
                        new
                        {
                            Key = "DeleteModelsInRecycleBinOnStartup",
                            Value = "0"
                        },
                        new
                        {
                            Key = "SandboxDatabaseConnectionString",
                            Value = ""
                        },
                        new
                        {
                            Key = "SandboxDatabaseBulkCopyTimeout",
                            Value = "600"
                        },
                        new
                        {
                            Key = "SandboxDatabaseBulkCopyBatchSize",
                            Value = "5000"
                        },
                        new
                        {
                            Key = "StartupModelLoadingMaxParallelism",
                            Value = "2"
                        },
                        new
                        {
                            Key = "AllowExternalDatasources",
                            Value = "true"
                        },
                        new
                        {
                            Key = "ServiceProviderLocation",
                            Value = ""
                        },
                        new
                        {
                            Key = "SAMLMetadataUrl",
                            Value = ""
                        },
                        new
                        {
                            Key = "SAMLUserIdAttribute",
                            Value = ""
                        },
                        new
                        {
                            Key = "SAMLEncryptionCertificate",
                            Value = ""
                        },
                        new
                        {
                            Key = "SAMLSigningCertificate",
                            Value = ""
                        },
                        new
                        {
                            Key = "DefaultUiLanguage",
                            Value = ""
                        },
                        new
                        {
                            Key = "NumberOfParallelModelReaders",
                            Value = "4"
                        },
                        new
                        {
                            Key = "AllowNonTemporaryETLTargetTable",
                            Value = "false"
                        },
                        new
                        {
                            Key = "AuthenticationMethod",
                            Value = "1"
                        },
                        new
                        {
                            Key = "LDAPConnectionString",
                            Value = ""
                        },
                        new
                        {
                            Key = "LDAPUserFilter",
                            Value = ""
                        },
                        new
                        {
                            Key = "LDAPUserSearchBase",
                            Value = ""
                        },
                        new
                        {
                            Key = "LDAPUserIdAttributeName",
                            Value = ""
                        },
                        new
                        {
                            Key = "LDAPServerUserName",
                            Value = ""
                        },
                        new
                        {
                            Key = "LDAPServerPassword",
                            Value = ""
                        },
                        new
                        {
                            Key = "SmtpServer",
                            Value = ""
                        },
                        new
                        {
                            Key = "SmtpPort",
                            Value = "25"
                        },
                        new
                        {
                            Key = "SmtpAuthenticationUsername",
                            Value = ""
                        },
                        new
                        {
                            Key = "SmtpAuthenticationPassword",
                            Value = ""
                        },
                        new
                        {
                            Key = "SmtpEnableSSL",
                            Value = "false"
                        },
                        new
                        {
                            Key = "SmtpFromAddress",
                            Value = ""
                        },
                        new
                        {
                            Key = "RedshiftConnectionString",
                            Value = ""
                        },
                        new
                        {
                            Key = "SqlServerConnectionString",
                            Value = ""
                        },
                        new
                        {
                            Key = "SnowflakeConnectionString",
                            Value = ""
                        },
                        new
                        {
                            Key = "QueryTimeout",
                            Value = "300"
                        },
                        new
                        {
                            Key = "DefaultDataSource",
                            Value = "Snowflake"
                        },
                        new
                        {
                            Key = "OpenAIAPIKey",
                            Value = ""
                        },
                        new
                        {
                            Key = "OpenAIDefaultModelName",
                            Value = ""
                        },
                        new
                        {
                            Key = "CacheOnlyPrimaryKeysForFilters",
                            Value = "0"
                        },
                        new
                        {
                            Key = "DatabaseVersion",
                            Value = "106"
                        },
                        new
                        {
                            Key = "InitializationScriptDatabaseVersion",
                            Value = "106"
                        },
                        new
                        {
                            Key = "MinimumDatabaseVersion",
                            Value = "106"
                        },
                        new
                        {
                            Key = "DefaultColorPalette",
                            Value = ""
                        },
                        new
                        {
                            Key = "ExternalOAuthServerConfiguration",
                            Value = ""
                        },
                        new
                        {
                            Key = "BuiltInOAuthServerConfiguration",
                            Value = ""
                        },
                        new
                        {
                            Key = "McpServerConfiguration",
                            Value = ""
                        },
                        new
                        {
                            Key = "AIAgentDefaultModelName",
                            Value = ""
                        },
                        new
                        {
                            Key = "ContentTranslations",
                            Value = ""
                        });
                });

            // Dashboards are stored in PA_UI_ELEMENT. The key is a bigint identity, while the
            // creator and modifier columns are int, matching DbUser's int key. Each foreign-key
            // column, and Type, gets its own single-column index, plus a filtered unique index on
            // project and name.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // ValueGeneratedOnAdd means EF Core leaves UIE_ID out of the INSERT while Id
                    // holds 0 and reads back the value the database assigned, so new dashboards
                    // should be added with Id left at 0.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    // Makes UIE_ID an IDENTITY column with a seed and increment of 1. The first
                    // dashboard inserted gets 1 and the next gets 2, and ids left free by deleted
                    // rows are not reused.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("int")
                        .HasColumnName("UIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("UIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("UIE_DESCRIPTION");

                    b.Property<string>("Identifier")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("int")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("UIE_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    b.Property<string>("PropertiesString")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("UIE_PROPERTIES");

                    b.Property<int?>("Type")
                        .HasColumnType("int")
                        .HasColumnName("UIE_TYPE");

                    b.HasKey("Id");

                    b.HasIndex("CreatedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex("LastModifiedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex("Type")
                        .HasDatabaseName("PA_UI_ELEMENT_TYPE");

                    // Unique only among rows where both project and name are set. Without the
                    // filter, SQL Server's unique index would treat NULLs as equal values, so two
                    // unnamed dashboards in one project, or two dashboards of one name outside any
                    // project, would collide. Example: (project 4, 'Sales') twice is rejected,
                    // while (NULL, 'Sales') twice is accepted.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[UIE_PROJECT_ID] IS NOT NULL AND [UIE_NAME] IS NOT NULL");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // Filters are stored in PA_VIEW under VIE_ column names. Several property names differ
            // from their columns (RulesJson is VIE_CONFIGURATION, CreatedByUserId is
            // VIE_CREATED_BY), so raw SQL against this table must use the column names given here.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<int?>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("VIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("VIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    // Name is nvarchar(max), unlike the 440-character names of dashboards, models
                    // and scripts. An nvarchar(max) column cannot be an index key in SQL Server,
                    // so filters have no unique-name index and duplicate names are allowed.
                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("int")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    b.Property<string>("RulesJson")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_VIEW_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_VIEW_LAST_MODIFIED_BY");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // Integration tables are stored in PA_INTEGRATION_TABLE. Their project link is the
            // only required one, and they carry import bookkeeping: who imported last and when, a
            // commit token and date, and nullable bigint row and column counts.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("Configuration")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("ITA_CONFIGURATION");

                    b.Property<int?>("CreatedById")
                        .HasColumnType("int")
                        .HasColumnName("ITA_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("ITA_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("ITA_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("ITA_FLAGS");

                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("datetime")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // Capped at 40 characters. A longer token is refused by SQL Server with a
                    // truncation error when saved.
                    b.Property<string>("LastChangeCommitToken")
                        .HasMaxLength(40)
                        .HasColumnType("nvarchar(40)")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_TOKEN");

                    b.Property<int?>("LastImportById")
                        .HasColumnType("int")
                        .HasColumnName("ITA_LAST_IMPORT_BY");

                    b.Property<DateTime?>("LastImportDate")
                        .HasColumnType("datetime")
                        .HasColumnName("ITA_LAST_IMPORT_DATE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("int")
                        .HasColumnName("ITA_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("ITA_LAST_MODIFIED_DATE");

                    b.Property<string>("Log")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("ITA_LOG");

                    b.Property<long?>("MaxNumColumns")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_COLUMNS");

                    b.Property<long?>("MaxNumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_ROWS");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("ITA_NAME");

                    b.Property<long?>("NumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_NUM_ROWS");

                    // ProjectId is a non-nullable long, which makes the project relationship
                    // required, so every integration table must belong to a project.
                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex("CreatedById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex("LastImportById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex("LastModifiedById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_PROJECT_ID");

                    // Because ITA_PROJECT_ID is never null, the filter only needs to leave out
                    // null names. Within one project, two tables named 'Sales' are rejected, while
                    // any number of unnamed tables are accepted.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // Unlike configuration entries, key-value rows keep a bigint identity Id, and the same
            // KVS_KEY may appear any number of times. The only index is on project, so a lookup by
            // key alone has no index to use.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("KVS_KEY");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_PROJECT_ID");

                    b.Property<int?>("Type")
                        .HasColumnType("int")
                        .HasColumnName("KVS_TYPE");

                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("KVS_VALUE");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

            // Models are stored in PA_MODEL. Besides audit columns, they hold archive data, an
            // import trail and nullable bigint counters of cases, events and attribute types. The
            // counter properties have short names (NCases) mapped to longer columns
            // (MOD_NUM_CASES).
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<int?>("ArchivedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("MOD_ARCHIVED_BY");

                    b.Property<DateTime?>("ArchivedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MOD_ARCHIVED_DATE");

                    b.Property<string>("Configuration")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("MOD_CONFIGURATION");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MOD_CREATED_DATE");

                    b.Property<int?>("CreatorId")
                        .HasColumnType("int")
                        .HasColumnName("MOD_CREATED_BY");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("MOD_DESCRIPTION");

                    // With a database default of 0 and ValueGeneratedOnAdd, EF Core leaves
                    // MOD_FLAGS out of an INSERT while the property holds 0 and lets the default
                    // apply, so a new model gets 0 either way. The column is non-nullable, which
                    // matters for the unique index filter below.
                    b.Property<int>("Flags")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasDefaultValue(0)
                        .HasColumnName("MOD_FLAGS");

                    b.Property<DateTime?>("LastImportDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MOD_LAST_IMPORT_DATE");

                    b.Property<int?>("LastImporterId")
                        .HasColumnType("int")
                        .HasColumnName("MOD_LAST_IMPORT_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MOD_LAST_MODIFIED_DATE");

                    b.Property<int?>("LastModifierId")
                        .HasColumnType("int")
                        .HasColumnName("MOD_LAST_MODIFIED_BY");

                    b.Property<long?>("NCaseAttributes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_CASE_ATTRIBUTE_TYPES");

                    b.Property<long?>("NCases")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_CASES");

                    b.Property<long?>("NEventAttributes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_EVENT_ATTRIBUTE_TYPES");

                    b.Property<long?>("NEventTypes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_ACTIVITIES");

                    b.Property<long?>("NEvents")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_EVENTS");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("MOD_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex("CreatorId")
                        .HasDatabaseName("PA_MODEL_CREATED_BY");

                    b.HasIndex("LastModifierId")
                        .HasDatabaseName("PA_MODEL_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_MODEL_PROJECT_ID");

                    // Unique among rows that have a project and a name and whose MOD_FLAGS is not
                    // 1. Example: in project 7, two models named 'Orders' with flags 0 are
                    // rejected, but one with flags 0 and one with flags 1 are accepted, and so are
                    // any number with flags 1. Changing a model's flags from 1 to another value
                    // fails if its name is already taken in that project.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Model attributes have non-nullable audit, model and type columns, and Content and
            // Name are required. Every insert must supply them all, including both user ids, which
            // are also enforced as foreign keys further down.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("MA_CONTENT");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("MA_CREATED_BY");

                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MA_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("MA_DESCRIPTION");

                    b.Property<int>("LastModifiedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("MA_LAST_MODIFIED_BY");

                    b.Property<DateTime>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MA_LAST_MODIFIED_DATE");

                    b.Property<long>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("MA_MODEL_ID");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("MA_NAME");

                    b.Property<int>("Type")
                        .HasColumnType("int")
                        .HasColumnName("MA_TYPE");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Unique on type, model and name together. (Type 2, model 9, 'Region') twice
                    // is rejected, while the same name under type 3 of model 9 is accepted. No
                    // filter is needed because Name is required. This index and
                    // PA_MODEL_ATTRIBUTE_MODEL_ID both start with Type, so
                    // PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY serves lookups by model alone.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // Operation status rows have only one foreign key, UserId to DbUser, which is declared
            // further down. ModelId, ViewId and SessionId are plain columns here; SessionId and
            // StartTime have non-unique indexes for lookups.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_ADDITIONAL_DATA");

                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("OPE_FLAGS");

                    b.Property<DateTime?>("LastPollingTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_LAST_POLLING_TIME");

                    b.Property<string>("Message")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_MESSAGE");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_MODEL_ID");

                    // OPE_NAME uses the legacy ntext type instead of nvarchar(max). SQL Server
                    // does not allow ntext in = comparisons or ORDER BY, so queries on this column
                    // need LIKE or a cast.
                    b.Property<string>("Name")
                        .HasColumnType("ntext")
                        .HasColumnName("OPE_NAME");

                    b.Property<string>("Parameters")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_PARAMETERS");

                    b.Property<string>("RequestId")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_REQUEST_ID");

                    b.Property<Guid?>("SessionId")
                        .HasColumnType("uniqueidentifier")
                        .HasColumnName("OPE_SESSION_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_START_TIME");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("OPE_USER_ID");

                    b.Property<long?>("ViewId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_VIEW_ID");

                    b.HasKey("Id");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_OPERATION_STATUS_SESSION_ID");

                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Projects form a tree through PRO_PARENT_ID and carry created, modified and deleted
            // user and date pairs. Each of those user columns has its own index and a foreign key
            // to DbUser, declared in the relationship section.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("PRO_CONFIGURATION");

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("int")
                        .HasColumnName("PRO_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("PRO_CREATED_DATE");

                    b.Property<int?>("DeletedBy")
                        .HasColumnType("int")
                        .HasColumnName("PRO_DELETED_BY");

                    b.Property<DateTime?>("DeletedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("PRO_DELETED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("PRO_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("PRO_FLAGS");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("int")
                        .HasColumnName("PRO_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("PRO_LAST_MODIFIED_DATE");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("PRO_NAME");

                    // A null ParentId marks a top-level project. The link to the parent is the
                    // self-reference ParentProject / ChildProjects configured further down.
                    b.Property<long?>("ParentId")
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_PARENT_ID");

                    b.HasKey("Id");

                    b.HasIndex("CreatedBy")
                        .HasDatabaseName("PA_PROJECT_CREATED_BY");

                    b.HasIndex("DeletedBy")
                        .HasDatabaseName("PA_PROJECT_DELETED_BY");

                    b.HasIndex("LastModifiedBy")
                        .HasDatabaseName("PA_PROJECT_LAST_MODIFIED_BY");

                    b.HasIndex("ParentId")
                        .HasDatabaseName("PA_PROJECT_PARENT_ID");

                    b.ToTable("PA_PROJECT", (string)null);
                });

            // Roles use an int identity key and a name of at most 255 characters. Their ids are
            // referenced by the role-permission and user-role seed rows below.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<int>(b.Property<int>("Id"));

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("ROL_FLAGS");

                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE", (string)null);

                    // The role ids are set explicitly, so the listing order (3 last) does not
                    // change which id each role gets. EF Core inserts seed rows for an identity
                    // column with IDENTITY_INSERT switched on. The Flags values are stored as
                    // given. Role permissions refer to roles 1 to 6, and user 1 is given roles 1
                    // and 3.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Flags = 3,
                            Name = "Administrator"
                        },
                        new
                        {
                            Id = 2,
                            Flags = 1,
                            Name = "ModelCreator"
                        },
                        new
                        {
                            Id = 4,
                            Flags = 2,
                            Name = "Designer"
                        },
                        new
                        {
                            Id = 5,
                            Flags = 2,
                            Name = "Analyzer"
                        },
                        new
                        {
                            Id = 6,
                            Flags = 2,
                            Name = "Viewer"
                        },
                        new
                        {
                            Id = 3,
                            Flags = 1,
                            Name = "RunScripts"
                        });
                });

            // Each row pairs one role with one permission number. There is no permission entity,
            // so ROP_PERMISSION_ID is a plain int and not a foreign key, while RoleId is indexed
            // and required.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROP_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<int>(b.Property<int>("Id"));

                    b.Property<int>("Permission")
                        .HasColumnType("int")
                        .HasColumnName("ROP_PERMISSION_ID");

                    b.Property<int>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("ROP_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex("RoleId")
                        .HasDatabaseName("PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // Traced by role: role 1 gets permissions 1 to 7, 9 to 14, 16 and 17. Role 2
                    // gets 4. Role 4 gets 1, 2, 4, 6 and 17. Role 5 gets 1, 6 and 17. Role 6 gets
                    // 1, and role 3 gets only 15. Ids run 1 to 26 in listing order and are
                    // compared by EF Core between models like any other seed key.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Permission = 1,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 2,
                            Permission = 2,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 3,
                            Permission = 3,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 4,
                            Permission = 4,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 5,
                            Permission = 5,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 6,
                            Permission = 6,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 7,
                            Permission = 7,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 8,
                            Permission = 9,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 9,
                            Permission = 10,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 10,
                            Permission = 11,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 11,
                            Permission = 12,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 12,
                            Permission = 13,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 13,
                            Permission = 14,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 14,
                            Permission = 16,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 15,
                            Permission = 17,
                            RoleId = 1
                        },
                        new
                        {
                            Id = 16,
                            Permission = 4,
                            RoleId = 2
                        },
                        new
                        {
                            Id = 17,
                            Permission = 1,
                            RoleId = 4
                        },
                        new
                        {
                            Id = 18,
                            Permission = 2,
                            RoleId = 4
                        },
                        new
                        {
                            Id = 19,
                            Permission = 4,
                            RoleId = 4
                        },
                        new
                        {
                            Id = 20,
                            Permission = 6,
                            RoleId = 4
                        },
                        new
                        {
                            Id = 21,
                            Permission = 17,
                            RoleId = 4
                        },
                        new
                        {
                            Id = 22,
                            Permission = 1,
                            RoleId = 5
                        },
                        new
                        {
                            Id = 23,
                            Permission = 6,
                            RoleId = 5
                        },
                        new
                        {
                            Id = 24,
                            Permission = 17,
                            RoleId = 5
                        },
                        new
                        {
                            Id = 25,
                            Permission = 1,
                            RoleId = 6
                        },
                        new
                        {
                            Id = 26,
                            Permission = 15,
                            RoleId = 3
                        });
                });

            // Scripts are stored in PA_SCRIPT. The Name property maps to SCR_TITLE, which the
            // unique index filter refers to. UserId is indexed as PA_SCRIPT_USER but has no
            // relationship configured, unlike the creator, modifier and project links.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("Configuration")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCR_CONFIGURATION");

                    b.Property<int?>("CreatedById")
                        .HasColumnType("int")
                        .HasColumnName("SCR_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("SCR_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCR_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("SCR_FLAGS");

                    b.Property<int?>("Language")
                        .HasColumnType("int")
                        .HasColumnName("SCR_LANGUAGE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("int")
                        .HasColumnName("SCR_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("SCR_LAST_MODIFIED_DATE");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("SCR_TITLE");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_PROJECT_ID");

                    b.Property<string>("Text")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCR_TEXT");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex("CreatedById")
                        .HasDatabaseName("PA_SCRIPT_CREATED_BY");

                    b.HasIndex("LastModifiedById")
                        .HasDatabaseName("PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_SCRIPT_PROJECT");

                    // Unique only for rows with both a project and a title: two scripts titled
                    // 'Load' in project 3 are rejected, while scripts with a null project or a
                    // null title may repeat freely.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[SCR_PROJECT_ID] IS NOT NULL AND [SCR_TITLE] IS NOT NULL");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Script log rows store timing, type, result and log text. Only UserId becomes a
            // foreign key further down; ScriptId and OperationId are indexed plain columns.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCL_ADDITIONAL_DATA");

                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("datetime")
                        .HasColumnName("SCL_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("SCL_FLAGS");

                    b.Property<string>("Log")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCL_LOG");

                    b.Property<long?>("OperationId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_OPERATION_ID");

                    b.Property<string>("Result")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCL_RESULT");

                    b.Property<long?>("ScriptId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_SCRIPT_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("datetime")
                        .HasColumnName("SCL_START_TIME");

                    b.Property<int?>("Type")
                        .HasColumnType("int")
                        .HasColumnName("SCL_TYPE");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("SCL_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex("EndTime")
                        .HasDatabaseName("PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex("OperationId")
                        .HasDatabaseName("PA_SCRIPT_LOG_OPERATION_ID");

                    // Sorts ScriptId and Type ascending and Id descending. Identity ids grow with
                    // each insert, so for one script and type the most recently inserted rows come
                    // first in the index, and reading the latest entries needs no separate sort.
                    b.HasIndex("ScriptId", "Type", "Id")
                        .HasDatabaseName("PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(false, false, true);

                    b.HasIndex("Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    // Calling HasIndex with "Type" again returns the index already named
                    // PA_SCRIPT_LOG_TYPE, so these five properties become included columns of that
                    // index. A query filtering on Type can then read them from the index without
                    // visiting the table rows.
                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex("Type"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Sessions are stored in PA_SESSION with an int user reference and a separate Guid
            // session identifier. FinishedDate, SessionId and UserId each have a non-unique index.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SES_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SES_ADDITIONAL_DATA");

                    b.Property<int?>("AuthenticationMethod")
                        .HasColumnType("int")
                        .HasColumnName("SES_AUTHENTICATION_METHOD");

                    b.Property<string>("ClientVersion")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SES_CLIENT_VERSION");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("SES_CREATED_DATE");

                    b.Property<DateTime?>("FinishedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("SES_FINISHED_DATE");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("SES_FLAGS");

                    b.Property<DateTime?>("LastAccess")
                        .HasColumnType("datetime")
                        .HasColumnName("SES_LAST_ACCESS");

                    b.Property<string>("ServerVersion")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SES_SERVER_VERSION");

                    // EF Core leaves SES_SESSION_ID out of the INSERT while the property is
                    // Guid.Empty. The database then fills it with NEWID(), and EF Core reads the
                    // value back into the entity.
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier")
                        .HasDefaultValueSql("NEWID()")
                        .HasColumnName("SES_SESSION_ID");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("SES_USER_ID");

                    b.Property<string>("UserIpAddress")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SES_USER_IP_ADDRESS");

                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // Users are stored in PA_USER with an int identity key, which is why every user
            // reference column in the other entities is an int. Audit columns point back at
            // PA_USER itself.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("USR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<int>(b.Property<int>("Id"));

                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("USR_BLOCKED_DATE");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("USR_CREATED_BY");

                    // GETDATE() fills USR_CREATED_DATE with the server's local time when EF Core
                    // sends no value, which happens while the property holds default(DateTime).
                    // USR_LAST_MODIFIED_DATE below works the same way. The seeded user sets both
                    // dates explicitly, so the default does not apply to it.
                    b.Property<DateTime>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()")
                        .HasColumnName("USR_CREATED_DATE");

                    b.Property<string>("DefaultDashboard")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("USR_DEFAULT_DASHBOARD");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("USR_DESCRIPTION");

                    b.Property<string>("Email")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("USR_EMAIL");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("USR_FLAGS");

                    b.Property<string>("FullName")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("USR_FULL_NAME");

                    b.Property<DateTime?>("LastLoginDate")
                        .HasColumnType("datetime")
                        .HasColumnName("USR_LAST_LOGIN_DATE");

                    b.Property<int>("LastModifiedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("USR_LAST_MODIFIED_BY");

                    b.Property<DateTime>("LastModifiedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasDefaultValueSql("GETDATE()")
                        .HasColumnName("USR_LAST_MODIFIED_DATE");

                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("int")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The hash column holds at most 255 characters. The seeded value below is
                    // stored exactly as written.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_USER_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_USER_LAST_MODIFIED_BY");

                    // Logon names must be unique among non-null values. Any number of users may
                    // have no logon name, but two users named 'admin' are rejected. If the column
                    // uses the case-insensitive collation above, 'Admin' and 'admin' also collide.
                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME")
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER", (string)null);

                    // The built-in user with Id 1 lists itself as creator and last modifier. That
                    // satisfies the required self-references on DbUser, because SQL Server checks
                    // the foreign key after the row is in place. The timestamps are constants,
                    // which EF Core needs in order to compare seed data between models.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CreatedByUserId = 1,
                            CreatedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            LastModifiedByUserId = 1,
                            LastModifiedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            LogOnName = "Administrator",
                            PasswordHash = "JoqYnjEaPhamr6jntlqXbuOE5V5TbFOCprROfoQgOXie3wsOXNwpGyPF4ZihbNwj"
                        });
                });

            // User attributes tie a keyed value to a required user and, optionally, to a
            // dashboard, model or project. Each of those four columns and the key column has its
            // own non-unique index.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<long?>("DashboardId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_DASHBOARD_ID");

                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("UAT_KEY");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_MODEL_ID");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_PROJECT_ID");

                    // These two properties are named after their columns, so no HasColumnName call
                    // is needed. sql_variant lets UAT_VALUE hold values of different SQL base
                    // types in one column, and both columns are nullable.
                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

                    // Value maps to UAT_VALUE2, not UAT_VALUE. It is required and has the database
                    // default "3". With ValueGeneratedOnAdd, EF Core leaves it out of the INSERT
                    // while it is null, so an attribute saved without a Value gets "3" from the
                    // database.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("nvarchar(max)")
                        .HasDefaultValue("3")
                        .HasColumnName("UAT_VALUE2");

                    b.HasKey("Id");

                    b.HasIndex("DashboardId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    b.HasIndex("Key")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_KEY");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_MODEL_ID");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_PROJECT_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE", (string)null);
                });

            // Each row links two PA_USER rows, one through GroupId and one through MemberId. Both
            // have indexes and foreign keys further down. RoleId is a plain nullable int with no
            // relationship configured.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("USG_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<long>(b.Property<long>("Id"));

                    b.Property<int?>("GroupId")
                        .HasColumnType("int")
                        .HasColumnName("USG_GROUP_ID");

                    b.Property<int?>("MemberId")
                        .HasColumnType("int")
                        .HasColumnName("USG_MEMBER_ID");

                    b.Property<int?>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("USG_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex("GroupId")
                        .HasDatabaseName("PA_USER_GROUP_GROUP_ID");

                    b.HasIndex("MemberId")
                        .HasDatabaseName("PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

            // User roles link a user to a role, with an optional project. All three ids are
            // nullable and indexed, and each becomes a foreign key further down.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("URO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn<int>(b.Property<int>("Id"));

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("URO_PROJECT_ID");

                    b.Property<int?>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("URO_ROLE_ID");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("URO_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_USER_ROLE_PROJECT_ID");

                    b.HasIndex("RoleId")
                        .HasDatabaseName("PA_USER_ROLE_ROLE_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // Gives user 1 two role rows, for roles 1 and 3, both with ProjectId left
                    // null. These ids point at the seeded PA_USER and PA_ROLE rows, so those seeds
                    // must stay present for these rows to satisfy their foreign keys.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            RoleId = 1,
                            UserId = 1
                        },
                        new
                        {
                            Id = 2,
                            RoleId = 3,
                            UserId = 1
                        });
                });

            // Relationships are declared in a second pass over the entities. Each HasOne names its
            // principal type as a string, binds the foreign key to a property declared above and
            // gives the constraint name explicitly. Where no OnDelete appears, EF Core's default
            // for an optional link applies: tracked dependents get their foreign key set to null
            // by EF Core, and the database itself does not cascade.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // WithMany("Dashboards") ties this link to DbProject's Dashboards collection,
                    // so setting a dashboard's Project and adding it to a project's Dashboards
                    // describe the same foreign key. WithMany() with no name, as used for the two
                    // user links, leaves no collection on DbUser.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("Dashboards")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_UI_ELEMENT_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .HasConstraintName("PA_VIEW_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .HasConstraintName("PA_VIEW_LAST_MODIFIED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany("Filters")
                        .HasForeignKey("ModelId")
                        .HasConstraintName("PA_VIEW_MODEL");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Model");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .HasConstraintName("PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastImportByUser")
                        .WithMany()
                        .HasForeignKey("LastImportById")
                        .HasConstraintName("PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedById")
                        .HasConstraintName("PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    // Required, with NoAction. Deleting a project that still has integration
                    // tables is refused by the database until those tables are removed or moved,
                    // and EF Core changes nothing on the dependents for this link.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_INTEGRATION_TABLE_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastImportByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_KEY_VALUE_STORE_PROJECT");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatorId")
                        .HasConstraintName("PA_MODEL_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifierId")
                        .HasConstraintName("PA_MODEL_LAST_MODIFIED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("Models")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_MODEL_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID");

                    // Cascade means deleting a model also deletes its attributes in the database.
                    // The two user links above use NoAction, so a user named as creator or last
                    // modifier of any attribute cannot be deleted.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_MODEL");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Model");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_OPERATION_STATUS_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_PROJECT_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "DeletedByUser")
                        .WithMany()
                        .HasForeignKey("DeletedBy")
                        .HasConstraintName("PA_PROJECT_DELETED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_PROJECT_LAST_MODIFIED_BY");

                    // ParentProject and ChildProjects are the two ends of one self-reference
                    // through PRO_PARENT_ID. With the default delete behaviour, deleting a project
                    // whose children are not loaded is refused by the database; loaded children
                    // have their ParentId set to null by EF Core first.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "ParentProject")
                        .WithMany("ChildProjects")
                        .HasForeignKey("ParentId")
                        .HasConstraintName("PA_PROJECT_PARENT_ID");

                    b.Navigation("CreatedByUser");

                    b.Navigation("DeletedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("ParentProject");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    // Every permission row needs an existing role, and NoAction means a role
                    // cannot be deleted while permission rows still point to it. RolePermissions
                    // on DbRole is the inverse collection.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE");

                    b.Navigation("Role");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .HasConstraintName("PA_SCRIPT_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedById")
                        .HasConstraintName("PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_SCRIPT_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Sessions on DbUser is the inverse collection, so a user's sessions can be
                    // loaded through the user. A session may also have no user, since UserId is
                    // nullable.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both self-references are required and use NoAction. Every user must name an
                    // existing creator and last modifier, and a user still named in those columns
                    // of another user cannot be deleted. The seeded user 1 meets both rules by
                    // pointing to itself.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Cascade means deleting a dashboard removes its user attributes in the
                    // database. The model and project links that follow use the default behaviour,
                    // so deleting a referenced model or project is refused unless EF Core has
                    // already nulled the loaded attributes' keys.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", "Dashboard")
                        .WithMany("UserAttributes")
                        .HasForeignKey("DashboardId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("PA_USER_ATTRIBUTE_DASHBOARD");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_MODEL");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_PROJECT");

                    // Required with NoAction. Every attribute belongs to one user, listed in that
                    // user's Attributes collection, and a user who still has attributes cannot be
                    // deleted until they are removed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Attributes")
                        .HasForeignKey("UserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_ATTRIBUTE_USER");

                    b.Navigation("Dashboard");

                    b.Navigation("Model");

                    b.Navigation("Project");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    // Both links end at DbUser, so each needs its own inverse collection. For a
                    // row with GroupId 10 and MemberId 20, user 10's Members and user 20's Groups
                    // both contain that row.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "Group")
                        .WithMany("Members")
                        .HasForeignKey("GroupId")
                        .HasConstraintName("PA_USER_GROUP_GROUP");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "Member")
                        .WithMany("Groups")
                        .HasForeignKey("MemberId")
                        .HasConstraintName("PA_USER_GROUP_MEMBER");

                    b.Navigation("Group");

                    b.Navigation("Member");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserRole", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("UserRoles")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_USER_ROLE_PROJECT");

                    // DbProject, DbRole and DbUser each have a collection called UserRoles. They
                    // are three separate navigations, one per foreign key on this entity, each
                    // holding the user-role rows that point at that principal.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("UserRoles")
                        .HasForeignKey("RoleId")
                        .HasConstraintName("PA_USER_ROLE_ROLE");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("UserRoles")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_USER_ROLE_USER");

                    b.Navigation("Project");

                    b.Navigation("Role");

                    b.Navigation("User");
                });

            // These closing blocks only register the collection side of relationships already
            // defined from the dependent side above. They add no columns, keys or constraints.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            // DbUser carries five collections, each the inverse of one relationship above:
            // Attributes, Groups and Members (the two ends of PA_USER_GROUP), Sessions, and
            // UserRoles.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Navigation("Attributes");

                    b.Navigation("Groups");

                    b.Navigation("Members");

                    b.Navigation("Sessions");

                    b.Navigation("UserRoles");
                });
#pragma warning restore 612, 618
        }
    }
}
