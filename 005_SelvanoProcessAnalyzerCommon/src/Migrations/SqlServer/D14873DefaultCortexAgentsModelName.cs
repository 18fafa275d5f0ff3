/*
 * Adds one configuration row to the SQL Server database and records the full EF Core model that
 * the database matches once that row exists. Up runs a single guarded INSERT against
 * PA_CONFIGURATION, so applying it where the key is already present changes nothing.
 * BuildTargetModel executes no SQL. It rebuilds the entity, column, index, relationship and
 * seed-data metadata that EF Core treats as the current model state when it works out the next
 * schema change. The seed list for the configuration entity ends with the same key that Up
 * inserts, so the recorded model and the table agree after the migration has run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <summary>
    /// The DbContext attribute binds this migration to the SQL Server context type, so it is only
    /// found when migrating that context. The Migration attribute supplies the identifier that EF
    /// Core sorts migrations by. EF Core writes that identifier into its history table once Up
    /// succeeds, which is what keeps the migration from being applied a second time.
    /// </summary>
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20260616053956_D-14873-DefaultCortexAgentsModelName")]
    public class D14873DefaultCortexAgentsModelName : Migration
    {
        /// <summary>
        /// The row is written with raw SQL instead of an InsertData call. EF Core runs the
        /// statement inside the migration's transaction by default, so the existence check, the
        /// insert and the history record commit or roll back together.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Inserts the key only when no row with that key exists. CFG_KEY is the primary key,
            // so a plain INSERT would fail with a key violation wherever the row is already
            // present; the NOT EXISTS guard turns that case into a no-op and leaves any stored
            // value as it is. UPDLOCK with HOLDLOCK takes an update lock on the key range read by
            // the check and holds it until the transaction ends. Two sessions running this at once
            // therefore cannot both see no row: the second waits, then finds the row and inserts
            // nothing. The N prefixes make both literals nvarchar, matching the column types.
            migrationBuilder.Sql(
                @"
                insert into [PA_CONFIGURATION] ([CFG_KEY], [CFG_VALUE])
                select N'DefaultCortexAgentsModelName', N''
                where not exists (
                    select 1
                    from [PA_CONFIGURATION] with (updlock, holdlock)
                    where [CFG_KEY] = N'DefaultCortexAgentsModelName'
                )
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Rebuilds the model as it stands after this migration. EF Core uses this description, not
        /// the live entity classes, as the starting state when it compares models for the next
        /// migration. It sends nothing to the database. Entity types are named by full-name
        /// strings, so renaming or moving the entity classes later does not break compilation of
        /// this method.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // SQL_Latin1_General_CP1_CI_AS is case-insensitive and accent-sensitive, and as the
            // database default it governs every string column here that sets no collation of its
            // own. For example, the existence check in Up also matches a stored key spelled
            // 'defaultcortexagentsmodelname', and the unique logon-name index treats
            // 'administrator' and 'Administrator' as the same value. The identifier-length
            // annotation records SQL Server's 128-character limit, which EF Core applies when it
            // builds constraint and index names itself.
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "10.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Sets IDENTITY as the model-wide strategy for generated integer keys. Inserts then
            // leave Id out, SQL Server assigns the value, and EF Core reads it back into the
            // entity.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Configuration is a key/value table keyed directly by CFG_KEY, with no surrogate
            // identity column. Each key can therefore appear only once, and a second row with an
            // equal key, compared case-insensitively, is rejected by PK_PA_CONFIGURATION.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // 440 nvarchar characters take at most 880 bytes, which fits SQL Server's
                    // 900-byte limit for a clustered index key. Every string column used as an
                    // index key anywhere in this model is declared with this same length.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    // nvarchar(max) holds values of any size but cannot be an index key column.
                    // Readers get every value back as a string, including the numeric and
                    // true/false values seeded below, and must parse them themselves.
                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("CFG_VALUE");

                    // The primary-key constraint is named explicitly here. The other entities call
                    // HasKey without a name and leave the constraint name to EF Core.
                    b.HasKey("Key")
                        .HasName("PK_PA_CONFIGURATION");

                    b.ToTable("PA_CONFIGURATION");

                    // Seed rows are part of the model. EF Core compares this list with the
                    // previous snapshot to decide which rows a new migration must insert, update
                    // or delete, so editing a key or value here and then adding a migration
                    // produces data operations for that row. The final entry is the key that Up
                    // inserts with raw SQL.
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
                        },
                        new
                        {
                            Key = "DefaultCortexAgentsModelName",
                            Value = ""
                        });
                });

            // Dashboards are stored in PA_UI_ELEMENT with UIE_ column prefixes. Every column
            // except the key is nullable, including ProjectId, so a dashboard row can exist
            // without a project.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    // Marks Id as an IDENTITY column, so SQL Server assigns the next value on
                    // insert. Every entity below with a numeric Id repeats this call.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // CreatedBy and LastModifiedBy hold PA_USER ids. They are nullable ints, and
                    // the relationships further down turn them into optional foreign keys.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("int")
                        .HasColumnName("UIE_CREATED_BY");

                    // The datetime type stores times to about 1/300 of a second. Most audit dates
                    // in this model use it, while the OAuth token dates below use datetime2.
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

                    // The 440-character cap lets Name take part in the unique per-project index
                    // declared below.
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

                    // Each foreign-key column gets its own single-column index. Lookups by
                    // creator, modifier, project or type can then seek instead of scan, and so can
                    // the constraint checks SQL Server runs when a referenced user or project is
                    // deleted.
                    b.HasIndex("CreatedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex("LastModifiedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex("Type")
                        .HasDatabaseName("PA_UI_ELEMENT_TYPE");

                    // Names are unique within a project only among rows where both columns are
                    // non-null. Two dashboards named 'Sales' in project 7 collide, but two with a
                    // null ProjectId, or two with a null Name, can coexist because the filter
                    // leaves them out of the index. A key entry takes 8 bytes of bigint plus up to
                    // 880 bytes of name, 888 at most.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[UIE_PROJECT_ID] IS NOT NULL AND [UIE_NAME] IS NOT NULL");

                    b.ToTable("PA_UI_ELEMENT");
                });

            // Filters are stored in PA_VIEW with VIE_ prefixes. Name here is nvarchar(max), so it
            // cannot be indexed, and no uniqueness rule applies to filter names.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // Links the filter to a model. The relationship further down exposes the
                    // filters of a model through its Filters collection.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("int")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // The RulesJson property is stored in the VIE_CONFIGURATION column, so raw SQL
                    // must use the column name, not the property name.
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

                    b.ToTable("PA_VIEW");
                });

            // Unlike most entities here, ProjectId is a non-nullable bigint, so every integration
            // table row must name a project. The relationship further down marks that foreign key
            // as required to match.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // The commit token column is limited to 40 characters, much shorter than the
                    // 440 used for names. Values longer than 40 characters do not fit.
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

                    // Being a value type with no default, ProjectId must be set before insert. A
                    // row left at 0 fails the foreign key unless a project with Id 0 exists.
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

                    // ProjectId can never be null, so the filter only has to leave out rows whose
                    // name is null. Those rows are exempt from the uniqueness check, while two
                    // named tables in one project must differ by more than letter case.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE");
                });

            // Key/value entries, optionally scoped to a project. Only ProjectId is indexed.
            // KVS_KEY has no unique index, so the schema accepts the same key more than once, in
            // the same project or across projects.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    b.ToTable("PA_KEY_VALUE_STORE");
                });

            // Models are stored in PA_MODEL. The N-prefixed properties map to MOD_NUM_ columns
            // whose names differ, for example NEventTypes to MOD_NUM_ACTIVITIES, so raw SQL has to
            // use the column names.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    b.Property<int?>("ArchivedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("MOD_ARCHIVED_BY");

                    b.Property<DateTime?>("ArchivedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("MOD_ARCHIVED_DATE");

                    // Configuration is free-form text in nvarchar(max). The schema places no
                    // structure or size limit on it.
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

                    // Flags is a non-nullable int with a database default of 0. Because it is
                    // marked ValueGeneratedOnAdd, EF Core leaves the column out of an INSERT while
                    // the property still holds the CLR default 0, and the database then fills in
                    // 0, so a new row ends up with 0 either way. Any other value is sent as given
                    // and kept.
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

                    // The 440-character name participates in the filtered unique index below,
                    // together with ProjectId and the flags condition.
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

                    // Names must be unique within a project only among rows that have a project
                    // and a name and whose MOD_FLAGS is anything other than 1. Two models named
                    // 'Orders' in project 3 with flags 0 and 2 collide. The same pair with flags 0
                    // and 1 is allowed, because the flags-1 row sits outside the filtered index.
                    // Changing a row's flags from 1 to another value fails if an in-index row in
                    // that project already has the same name.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

                    b.ToTable("PA_MODEL");
                });

            // Every column except Description must be filled. Content and Name are marked
            // IsRequired, and the ids and dates are non-nullable value types with no database
            // default, so inserts must supply them all.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // ModelId is required and, through the cascade relationship further down,
                    // decides when the attribute row is removed: deleting the model deletes it.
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

                    // The (Type, ModelId) index serves queries that filter on both columns. The
                    // separate ModelId index declared after it serves queries by model alone,
                    // since ModelId is only the second column of both composite indexes and cannot
                    // lead a seek on its own.
                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // The unique index has no filter because Name is required, so every row takes
                    // part. The same name may repeat within a model only under a different Type.
                    // (Type 1, model 10, 'Cost') and (Type 2, model 10, 'Cost') coexist, while a
                    // second (Type 1, model 10, 'cost') is rejected under the case-insensitive
                    // collation.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE");
                });

            // OAuth tokens are stored in PA_OAUTH_TOKENS. Each row belongs to exactly one user
            // through a required, cascading foreign key declared further down.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OTK_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // ClientId, Username and TokenHash are capped at 440 characters. Only
                    // TokenHash is indexed.
                    b.Property<string>("ClientId")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("OTK_CLIENT_ID");

                    // The token dates use datetime2, which has a default precision of 100
                    // nanoseconds, finer than the datetime used by the other audit columns. Both
                    // dates are non-nullable.
                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("datetime2")
                        .HasColumnName("OTK_CREATED_DATE");

                    b.Property<DateTime>("ExpiresDate")
                        .HasColumnType("datetime2")
                        .HasColumnName("OTK_EXPIRES_DATE");

                    b.Property<string>("Scope")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OTK_SCOPE");

                    b.Property<string>("TokenHash")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("OTK_TOKEN_HASH");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("OTK_USER_ID");

                    b.Property<string>("Username")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("OTK_USERNAME");

                    b.HasKey("Id");

                    // Indexing the expiry date lets queries that select by a date range, such as
                    // tokens expiring before a given moment, seek instead of scanning the table.
                    b.HasIndex("ExpiresDate")
                        .HasDatabaseName("PA_OAUTH_TOKEN_EXPIRES_DATE");

                    // TokenHash is unique among non-null values only. Any number of rows may have
                    // a null hash because the filter excludes them, while a second row with the
                    // same non-null hash is rejected. Lookups by hash can seek this index.
                    b.HasIndex("TokenHash")
                        .IsUnique()
                        .HasDatabaseName("PA_OAUTH_TOKEN_HASH")
                        .HasFilter("[OTK_TOKEN_HASH] IS NOT NULL");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OAUTH_TOKEN_USER_ID");

                    b.ToTable("PA_OAUTH_TOKENS");
                });

            // Operation status rows carry optional links to a user, model, view and session. Of
            // these, only UserId is tied to a foreign key further down, so the database does not
            // check ModelId, ViewId or SessionId against other tables.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // Name uses ntext, which SQL Server cannot use as an index key or compare with
                    // = directly. A query that matches on it must use LIKE or convert the value
                    // first.
                    b.Property<string>("Name")
                        .HasColumnType("ntext")
                        .HasColumnName("OPE_NAME");

                    b.Property<string>("Parameters")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_PARAMETERS");

                    b.Property<string>("RequestId")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_REQUEST_ID");

                    // SessionId is a nullable uniqueidentifier of the same type as SES_SESSION_ID
                    // in PA_SESSION. It is indexed so that the operations of one session can be
                    // found without a scan.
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

                    b.ToTable("PA_OPERATION_STATUS");
                });

            // Projects form a tree through ParentId, which points back into PA_PROJECT. A null
            // ParentId leaves the project without a parent. Deletion details are kept in the
            // DeletedBy and DeletedDate columns of the row itself.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // ParentId is indexed so that the children of a project can be found by seek.
                    // The relationship further down pairs it with the ChildProjects collection.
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

                    b.ToTable("PA_PROJECT");
                });

            // Roles are stored in PA_ROLE. They have an int identity key, unlike the bigint keys
            // of most entities here, and the seed rows below give them fixed ids.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("ROL_FLAGS");

                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE");

                    // Seeds six roles with explicit ids. Id is an IDENTITY column, so EF Core
                    // turns IDENTITY_INSERT on around these inserts on SQL Server to keep the
                    // listed values. The entries are not in id order (3 comes last); this does not
                    // matter because seed rows are matched by key. The permission and user-role
                    // seeds below refer to these ids, so changing an id here means changing those
                    // rows as well.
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

            // Each row grants one permission number to one role. RoleId is required and indexed.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROP_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<int>("Permission")
                        .HasColumnType("int")
                        .HasColumnName("ROP_PERMISSION_ID");

                    b.Property<int>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("ROP_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex("RoleId")
                        .HasDatabaseName("PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION");

                    // Twenty-six permission rows. Role 1 gets fifteen (permissions 1 to 7, 9 to
                    // 14, 16 and 17), role 4 gets five, role 5 gets three, and roles 2, 3 and 6
                    // get one each. Every RoleId must match a seeded role id above, because the
                    // required foreign key to PA_ROLE rejects any other value.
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

            // Scripts are stored in PA_SCRIPT. The Name property maps to the SCR_TITLE column,
            // which the unique index filter below refers to.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // Language is a nullable int. Nothing in the schema restricts which values it
                    // holds.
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

                    // Titles are unique per project only where both ProjectId and SCR_TITLE are
                    // non-null. Scripts with no project, or with no title, are left out and may
                    // share names.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[SCR_PROJECT_ID] IS NOT NULL AND [SCR_TITLE] IS NOT NULL");

                    // UserId is indexed, but no foreign key is declared for it in the
                    // relationships further down, unlike CreatedById and LastModifiedById.
                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT");
                });

            // Log rows for script runs, optionally linked to a script, an operation and a user.
            // Only UserId has a foreign key further down, so ScriptId and OperationId are plain
            // values as far as the database is concerned.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // Indexing EndTime lets queries select log rows by completion time without a
                    // scan, for example rows that ended before a given moment.
                    b.HasIndex("EndTime")
                        .HasDatabaseName("PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex("OperationId")
                        .HasDatabaseName("PA_SCRIPT_LOG_OPERATION_ID");

                    // In this composite index Id is descending. For one script and type the
                    // entries come out newest id first, so a query for the latest 20 logs of
                    // script 5 with type 2, ordered by Id descending, reads the first 20 index
                    // rows without a sort.
                    b.HasIndex("ScriptId", "Type", "Id")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("PA_SCRIPT_LOG_SCRIPT_TYPE_ID");

                    b.HasIndex("Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    // Calling HasIndex("Type") again with the same name returns the index declared
                    // just above rather than creating a second one. This call therefore only adds
                    // ScriptId, StartTime, EndTime, Result and OperationId as INCLUDE columns, so
                    // queries that filter on Type and read only those columns are answered from
                    // the index alone. Included columns may be nvarchar(max), which is why Result
                    // can appear here although it could never be a key column.
                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex("Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE"), "ScriptId", "StartTime", "EndTime", "Result", "OperationId");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG");
                });

            // Sessions are stored in PA_SESSION. Each row carries a surrogate bigint key plus a
            // separate GUID session id, optionally linked to a user.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SES_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // SessionId defaults to NEWID() in the database. When the property still holds
                    // Guid.Empty at insert, EF Core leaves the column out and reads back the
                    // generated value, while a non-empty Guid set by the caller is stored as
                    // given. The index on it below is not declared unique.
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

                    // The logon name is copied into the session row as text of up to 440
                    // characters. It is not indexed here.
                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // Indexes on FinishedDate, SessionId and UserId let sessions be found by end
                    // time, GUID or user without scanning the table.
                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION");
                });

            // Users are stored in PA_USER with an int identity key. Creator and last-modifier ids
            // are required and point back into the same table.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("USR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("USR_BLOCKED_DATE");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("USR_CREATED_BY");

                    // CreatedDate and LastModifiedDate default to GETDATE(), the server's local
                    // time. As with the other ValueGeneratedOnAdd properties, the default applies
                    // only when the entity still holds the CLR default value at insert.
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

                    // LogOnName is unique among non-null values. Under the case-insensitive
                    // collation, 'administrator' collides with the seeded 'Administrator', while
                    // any number of users may have a null logon name.
                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("int")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The password hash column holds at most 255 characters.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_USER_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_USER_LAST_MODIFIED_BY");

                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME")
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER");

                    // Seeds user 1, whose CreatedByUserId and LastModifiedByUserId both point at
                    // the user itself. Both foreign keys to PA_USER are required, so the first
                    // user can only satisfy them by referring to its own id. The explicit dates
                    // mean the seed row does not depend on GETDATE(), and EF Core compares these
                    // fixed values between snapshots.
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

            // Per-user attributes, each optionally scoped to a dashboard, model or project. UserId
            // is required, and every link column is indexed.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // UAT_VALUE and UAT_VALUE_STRING have no HasColumnName, so their columns carry
                    // the property names themselves. UAT_VALUE uses sql_variant, which can hold
                    // values of different base types in one column.
                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

                    // The Value property maps to UAT_VALUE2, is required and has a database
                    // default string. When an insert leaves it null, EF Core omits the column and
                    // the database supplies the default, so no row is stored without a value.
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

                    b.ToTable("PA_USER_ATTRIBUTE");
                });

            // Group membership links two PA_USER rows. The relationships further down show GroupId
            // as the user acting as the group and MemberId as the member; both are nullable and
            // indexed.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("USG_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    b.Property<int?>("GroupId")
                        .HasColumnType("int")
                        .HasColumnName("USG_GROUP_ID");

                    b.Property<int?>("MemberId")
                        .HasColumnType("int")
                        .HasColumnName("USG_MEMBER_ID");

                    // RoleId is a nullable int. The relationships further down declare no foreign
                    // key for it, so the database does not check it against PA_ROLE.
                    b.Property<int?>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("USG_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex("GroupId")
                        .HasDatabaseName("PA_USER_GROUP_GROUP_ID");

                    b.HasIndex("MemberId")
                        .HasDatabaseName("PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP");
                });

            // Assigns a role to a user, optionally scoped to a project. All three link columns are
            // nullable and have their own indexes.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("URO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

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

                    b.ToTable("PA_USER_ROLE");

                    // Gives seeded user 1 the seeded roles 1 (Administrator) and 3 (RunScripts).
                    // Both ids must exist in the user and role seeds above for the foreign keys to
                    // accept these rows.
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

            // Relationships for dashboards. None sets OnDelete, so EF Core applies ClientSetNull
            // to these optional links, which becomes NO ACTION in the database. Deleting a user or
            // project that dashboards still reference is rejected, unless EF Core has those
            // dashboards loaded and clears their keys first.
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

                    // WithMany("Dashboards") pairs this link with the project's Dashboards
                    // collection, registered in the navigation block at the end of the method.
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

                    // A filter's model link pairs with the model's Filters collection. Like the
                    // user links, it is optional with NO ACTION, so a model that still has filters
                    // cannot be deleted until they are removed or their ModelId is cleared.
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

                    // The project link is required and uses ClientSetNull, so the database
                    // constraint is NO ACTION and the key cannot be cleared. A project that still
                    // owns integration tables cannot be deleted until those tables are removed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_INTEGRATION_TABLE_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastImportByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            // A key/value entry's project link is optional with no inverse collection. A project
            // with entries cannot be deleted while they still point at it.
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

                    // Models pair with the project's Models collection. Deleting a project is
                    // blocked while models still reference it, because this link is optional with
                    // NO ACTION.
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
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID");

                    // Cascade means that deleting a model makes SQL Server delete its attribute
                    // rows in the same statement. The two user links above stay NO ACTION, so a
                    // user referenced by attributes cannot be deleted.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_MODEL");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Model");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    // Cascade means that deleting a user deletes all of that user's OAuth tokens.
                    // This is one of only three cascading links in the model; the others remove
                    // model attributes with their model and user attributes with their dashboard.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("PA_OAUTH_TOKEN_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    // Operation rows reference users through an optional NO ACTION link. A user
                    // with recorded operations cannot be deleted until those rows are removed or
                    // their UserId is cleared.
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

                    // A self-reference: ParentId points at another project, and ChildProjects is
                    // the inverse collection. With NO ACTION in the database, a project that still
                    // has children cannot be deleted until they are moved to another parent or
                    // deleted first.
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
                    // The role link is required with NO ACTION, so a role that still has
                    // permission rows cannot be deleted. The constraint name is used exactly as
                    // written.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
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

                    // A script's project link is optional with no inverse collection. Scripts
                    // without a project are allowed, and they are exempt from the unique-title
                    // index.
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
                    // Only the user link of a log row is a foreign key. Deleting a user with log
                    // rows is rejected while they reference the user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Sessions pair with the user's Sessions collection through an optional NO
                    // ACTION link, so users with session rows cannot be deleted while those rows
                    // point at them.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            // Each user references its creator and last modifier in the same table, both required
            // with NO ACTION. A user recorded as creator or last modifier of any user row
            // therefore cannot be deleted while those rows point at it. Seeded user 1 points at
            // itself.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_USER_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Cascade means that deleting a dashboard deletes the user attributes that
                    // reference it. The model and project links stay optional with NO ACTION, and
                    // the required user link stays NO ACTION as well.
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

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Attributes")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.ClientSetNull)
                        .IsRequired()
                        .HasConstraintName("PA_USER_ATTRIBUTE_USER");

                    b.Navigation("Dashboard");

                    b.Navigation("Model");

                    b.Navigation("Project");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    // Both links of a membership row target PA_USER. Group pairs with the user's
                    // Members collection and Member with its Groups collection, and both are
                    // optional with NO ACTION.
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
                    // Each user-role row links to a project, a role and a user, all optional. Each
                    // link pairs with a UserRoles collection on its target, so a project, role or
                    // user that is still assigned cannot be deleted.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("UserRoles")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_USER_ROLE_PROJECT");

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

            // The inverse collection navigations are registered last. Each name matches a WithMany
            // argument above; for example, the dashboard's UserAttributes pairs with the user
            // attribute's Dashboard link.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // A project exposes four collections: ChildProjects from the self-reference,
            // Dashboards and Models from those entities' project links, and UserRoles from role
            // assignments. Integration tables, scripts and key/value entries have no collection
            // here.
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

            // The user's Attributes, Groups, Members, Sessions and UserRoles collections pair with
            // the WithMany names in the relationships above. Groups and Members both come from
            // PA_USER_GROUP, through MemberId and GroupId respectively.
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
