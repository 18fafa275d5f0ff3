/*
 * Changes the PostgreSQL indexes on the script log table, fills in script log state from the
 * linked operation status rows, and describes the whole entity model as it stands once that change
 * is applied. Up drops the script/type/id index first, runs one SQL UPDATE that copies bit 1 of
 * the operation flags and the operation end time onto type-0 script log rows, and then builds two
 * covering indexes from the updated rows. Down drops both indexes and recreates the script/type/id
 * index without included columns; the column values written by Up stay as they are.
 * BuildTargetModel lists every mapped table with its columns, indexes, seed rows and
 * relationships, and EF Core exposes that description as this migration's target model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <summary>
    /// The DbContext attribute ties this migration to the PostgreSQL context type, so EF Core only
    /// runs it when migrating that context. The Migration attribute supplies the identifier EF Core
    /// sorts by to decide run order, and it is the value stored in the migrations history table
    /// once Up succeeds. Changing that identifier would make databases that already applied this
    /// migration see it as new and run it again. Up and Down must stay mirror images of each other
    /// for the index definitions, because rolling back and re-applying runs them one after the
    /// other.
    /// </summary>
    [DbContext(typeof(PaContextPostgres))]
    [Migration("20260818074022_D-14890-Script-Log-State-And-Indexes")]
    public class D14890ScriptLogStateAndIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL cannot add INCLUDE columns to an existing index, so the index is dropped
            // here and recreated under the same name after the data update. Keeping the name means
            // Down and the model snapshot can keep referring to it as
            // PA_SCRIPT_LOG_SCRIPT_TYPE_ID.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");

            // UPDATE ... FROM acts as an inner join on SCL_OPERATION_ID = OPE_ID, so rows with no
            // matching operation, and rows whose SCL_TYPE is null or not 0, are skipped. Bit 1 is
            // ORed into SCL_FLAGS without clearing its other bits, and SCL_END_TIME is only filled
            // while it is null. The WHERE clause picks only rows that would change, so a second
            // run updates nothing. Example: SCL_FLAGS 4 with OPE_FLAGS 5 gives 4 | 1 = 5. A null
            // SCL_FLAGS with OPE_FLAGS 2 is only written when the end time is missing, and it then
            // becomes 0.
            migrationBuilder.Sql(
                """
                UPDATE "PA_SCRIPT_LOG" AS script_log
                SET "SCL_FLAGS" = COALESCE(script_log."SCL_FLAGS", 0)
                        | CASE WHEN (COALESCE(operation_status."OPE_FLAGS", 0) & 1) = 1 THEN 1 ELSE 0 END,
                    "SCL_END_TIME" = COALESCE(script_log."SCL_END_TIME", operation_status."OPE_END_TIME")
                FROM "PA_OPERATION_STATUS" AS operation_status
                WHERE script_log."SCL_OPERATION_ID" = operation_status."OPE_ID"
                    AND script_log."SCL_TYPE" = 0
                    AND (
                        (script_log."SCL_END_TIME" IS NULL AND operation_status."OPE_END_TIME" IS NOT NULL)
                        OR (
                            (COALESCE(script_log."SCL_FLAGS", 0) & 1) = 0
                            AND (COALESCE(operation_status."OPE_FLAGS", 0) & 1) = 1
                        )
                    );
                """);

            // The index is created after the back-fill, so it is built once from the final
            // SCL_FLAGS and SCL_END_TIME values rather than being kept up to date row by row
            // during the UPDATE. The key is script id and type ascending, then id descending, so
            // within one script and type the highest ids come first. The Npgsql IndexInclude
            // annotation adds flags, start time, end time and operation id as payload that is not
            // part of the key. This lets PostgreSQL answer a query for those columns from the
            // index alone when it chooses an index-only scan.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true })
                .Annotation("Npgsql:IndexInclude", new[] { "SCL_FLAGS", "SCL_START_TIME", "SCL_END_TIME", "SCL_OPERATION_ID" });

            // In EF Core an empty descending array means that every key column is descending. This
            // matches the argument-free IsDescending() call in the snapshot, so this index orders
            // by start time and then id, both largest first. PostgreSQL puts nulls first in a
            // descending index by default, so rows with no SCL_START_TIME come ahead of every
            // dated row. The included script id, type, flags, end time and user id let a
            // time-ordered listing read those values without visiting the table.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_START_TIME_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_START_TIME", "SCL_ID" },
                descending: new bool[0])
                .Annotation("Npgsql:IndexInclude", new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_FLAGS", "SCL_END_TIME", "SCL_USER_ID" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down runs in reverse order. Both indexes that Up created are dropped before anything
            // is recreated, because the PA_SCRIPT_LOG_SCRIPT_TYPE_ID name must be free before the
            // plain version of that index can be created again.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");

            // The start-time index did not exist before Up, so dropping it is the whole rollback
            // for that index.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_START_TIME_ID",
                table: "PA_SCRIPT_LOG");

            // This restores the script/type/id index with its original key order but no INCLUDE
            // list, matching its definition before Up. The flag bits and end times that Up's SQL
            // wrote are not reverted, so after Down those rows keep the back-filled values.
            // Running Up again is harmless for them, because its WHERE clause then matches nothing
            // it already changed.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true });
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // ProductVersion records which EF Core build produced this description.
            // MaxIdentifierLength 63 matches PostgreSQL's identifier limit, so EF Core shortens
            // the names it generates itself to fit rather than leaving the server to truncate
            // them. Names given explicitly in this snapshot are used as written.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // This makes keys that have ValueGeneratedOnAdd default to GENERATED BY DEFAULT AS
            // IDENTITY columns. A by-default identity still accepts explicit values on insert, and
            // the seed rows below depend on that when they insert fixed ids into the role, role
            // permission, user and user role tables.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Configuration is a key/value table whose primary key is the setting name itself, and
            // it has no generated id. Each key can therefore appear only once, and the seed rows
            // and any lookup match on that string.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // The key is limited to 440 characters, both in the CLR model and through the
                    // varchar column type. A longer key is rejected by PostgreSQL when it is
                    // inserted.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // Every value is unbounded text, so numeric settings such as timeouts and
                    // batch sizes are stored as their string form, and whatever reads them has to
                    // parse that string into its own type.
                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    // This is the only primary key in this snapshot with an explicit constraint
                    // name. The other tables keep the key name EF Core generates by default.
                    b.HasKey("Key")
                        .HasName("PK_PA_CONFIGURATION");

                    // Configuration, like the other tables here, is mapped to an upper-case table
                    // name. Npgsql quotes the identifiers it generates, so the name must be
                    // written in exactly this case in raw SQL, as Up's UPDATE does for its tables.
                    b.ToTable("PA_CONFIGURATION");

                    // Seed rows are part of the model. When they differ between one model version
                    // and the next, EF Core emits insert, update or delete operations in the next
                    // generated migration. Boolean-like settings use two spellings: some hold "0"
                    // and others hold "true" or "false", so each key must be read in its own
                    // format. The three database version keys all carry the same number in this
                    // description.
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

            // The dashboard entity maps to PA_UI_ELEMENT. Every property names its column
            // explicitly, so the C# property names, such as PropertiesString for UIE_PROPERTIES,
            // never decide the database names.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // The bigint key matches the long property. ValueGeneratedOnAdd lets
                    // PostgreSQL assign the id on insert, and EF Core reads the assigned id back
                    // into the entity.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    // This states the identity strategy for this key explicitly, on top of the
                    // model-wide default. The same call appears for each generated key in the
                    // entities below.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Audit user references are nullable integer columns, matching DbUser's
                    // integer key. The foreign key on this column is configured in the
                    // relationship block for this entity further down.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // Audit times use timestamp without time zone, so PostgreSQL stores the value
                    // as given and converts no time zone on read or write. Npgsql rejects DateTime
                    // values of Kind Utc for such columns unless its legacy timestamp behaviour is
                    // switched on.
                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_CREATED_DATE");

                    // Free-form text with no length limit.
                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("UIE_DESCRIPTION");

                    // Identifier is separate from the generated id and is not indexed or
                    // constrained, so the database does not enforce that it is unique.
                    b.Property<string>("Identifier")
                        .HasColumnType("text")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    // Name is capped at 440 characters. Within one project it is also covered by
                    // the unique index declared below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    // ProjectId is nullable, so a dashboard row may exist without a project. Such
                    // rows fall outside the name uniqueness rule below.
                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // The dashboard properties are held as one text value. PostgreSQL stores it
                    // without checking its format.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    // Type is a nullable integer with its own index, so filtering dashboards by
                    // type can use that index.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_TYPE");

                    // The key keeps the constraint name EF Core generates, unlike configuration's
                    // named key.
                    b.HasKey("Id");

                    // PostgreSQL does not index foreign key columns automatically. Each audit and
                    // project reference therefore gets its own index, so joins and the foreign key
                    // checks made when a referenced user or project is deleted can find dependent
                    // rows without scanning the table.
                    b.HasIndex(new[] { "CreatedBy" }, "PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex(new[] { "Type" }, "PA_UI_ELEMENT_TYPE");

                    // By default PostgreSQL treats nulls as distinct in a unique index, so only
                    // rows where both ProjectId and Name are set must be unique. Example: two
                    // dashboards named "A" in project 7 are rejected, while two named "A" with a
                    // null project are accepted.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    // Maps the dashboard to PA_UI_ELEMENT. The UIE_ column prefix and the
                    // PA_UI_ELEMENT_ index and constraint names follow that table name, not the
                    // entity name.
                    b.ToTable("PA_UI_ELEMENT");
                });

            // The filter entity is stored in PA_VIEW. The property and column names differ in
            // several places, for example RulesJson and VIE_CONFIGURATION, so raw SQL must use the
            // column names.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // The filter's audit columns are named CreatedByUserId and
                    // LastModifiedByUserId, while the dashboard uses CreatedBy and LastModifiedBy.
                    // Relationship configuration must use each entity's own property names.
                    b.Property<int?>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("VIE_DESCRIPTION");

                    // Flags is a nullable integer, so code that tests bits on it has to handle
                    // null as well as 0.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    // ModelId ties a filter to a model. Its relationship further down gives
                    // DbModel a Filters collection.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    // PublishMode is a nullable integer with no index and no constraint on which
                    // values it may hold.
                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // RulesJson is plain text, not json or jsonb, so PostgreSQL neither validates
                    // nor indexes its contents.
                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_VIEW_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_VIEW_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ModelId" }, "PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW");
                });

            // Integration tables use the ITA_ column prefix. Unlike the other entities that carry
            // a project id, their ProjectId is a non-nullable long, matching the required
            // relationship configured later, so each row must reference a project.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Configuration")
                        .HasColumnType("text")
                        .HasColumnName("ITA_CONFIGURATION");

                    b.Property<int?>("CreatedById")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("ITA_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("ITA_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_FLAGS");

                    // Unlike the other dates on this entity, this column is timestamp with time
                    // zone. Npgsql expects DateTime values of Kind Utc when writing it.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // The commit token is limited to 40 characters by both the model and the
                    // varchar column type.
                    b.Property<string>("LastChangeCommitToken")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_TOKEN");

                    // A third user reference, besides the creator and last modifier. It has its
                    // own index and its own foreign key.
                    b.Property<int?>("LastImportById")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_LAST_IMPORT_BY");

                    // The last import time is stored without a time zone, like the other audit
                    // dates on this entity.
                    b.Property<DateTime?>("LastImportDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("ITA_LAST_IMPORT_DATE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("ITA_LAST_MODIFIED_DATE");

                    // The log is unbounded text kept on the integration table row itself.
                    b.Property<string>("Log")
                        .HasColumnType("text")
                        .HasColumnName("ITA_LOG");

                    // Row and column limits and the row count are nullable bigint, so they hold
                    // 64-bit values and may be absent.
                    b.Property<long?>("MaxNumColumns")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_COLUMNS");

                    b.Property<long?>("MaxNumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_ROWS");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("ITA_NAME");

                    b.Property<long?>("NumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_NUM_ROWS");

                    // Required project reference. EF Core writes 0 when the property is left
                    // unset, and the foreign key then fails unless a project with id 0 exists.
                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex(new[] { "LastImportById" }, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_INTEGRATION_TABLE_PROJECT_ID");

                    // Name must be unique per project. Because ProjectId can never be null here,
                    // every row with a non-null name takes part in the uniqueness check.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_INTEGRATION_TABLE");
                });

            // Key/value store rows can be scoped to a project through a nullable ProjectId, and
            // they carry a generated id in addition to the key.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Key is capped at 440 characters. Only ProjectId has an index on this table.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("KVS_KEY");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_PROJECT_ID");

                    // Type is a nullable integer with no index, so a lookup by type alone reads
                    // through the project index or scans the table.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("KVS_TYPE");

                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("KVS_VALUE");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "ProjectId" }, "PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE");
                });

            // Models carry their audit columns, archive state, statistics and a soft-state Flags
            // column. The column names differ from the property names in places, for example
            // CreatorId maps to MOD_CREATED_BY.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // The archive user and date are plain columns. No index or foreign key is
                    // configured for ArchivedByUserId.
                    b.Property<int?>("ArchivedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_ARCHIVED_BY");

                    b.Property<DateTime?>("ArchivedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MOD_ARCHIVED_DATE");

                    b.Property<string>("Configuration")
                        .HasColumnType("text")
                        .HasColumnName("MOD_CONFIGURATION");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MOD_CREATED_DATE");

                    b.Property<int?>("CreatorId")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_CREATED_BY");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("MOD_DESCRIPTION");

                    // Flags is a non-nullable int with a database default of 0. Since 0 is also
                    // the CLR default, EF Core leaves the column out of inserts when Flags is 0
                    // and the database fills in 0. Any other value is sent explicitly, so the
                    // stored result is the same either way.
                    b.Property<int>("Flags")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("MOD_FLAGS")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("LastImportDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MOD_LAST_IMPORT_DATE");

                    b.Property<int?>("LastImporterId")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_LAST_IMPORT_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MOD_LAST_MODIFIED_DATE");

                    b.Property<int?>("LastModifierId")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_LAST_MODIFIED_BY");

                    // The case, event and attribute counters are nullable bigint, so a model row
                    // can exist before they are filled. Their column names (NUM_ACTIVITIES for
                    // NEventTypes) differ from the property names.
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

                    // Name is capped at 440 characters and takes part in the filtered unique index
                    // below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("MOD_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatorId" }, "PA_MODEL_CREATED_BY");

                    b.HasIndex(new[] { "LastModifierId" }, "PA_MODEL_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_MODEL_PROJECT_ID");

                    // Only rows with a project, a name and MOD_FLAGS other than exactly 1 must
                    // have unique names. Example: two models named "Sales" in one project are
                    // allowed when one of them has flags 1, and rejected when both have flags 3,
                    // because 3 is not equal to 1. The raw filter text uses quoted column names,
                    // so renaming a column also needs this string updated.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL");
                });

            // Model attributes are the only entity here whose audit columns are all non-nullable.
            // Creator, modifier, dates, model, name, type and content must all be supplied on
            // insert.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // IsRequired on a string creates a NOT NULL column, so null content is
                    // rejected by the database, and EF Core also checks it when saving.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("MA_CONTENT");

                    // Non-nullable user ids match the required ClientCascade relationships
                    // configured later. Every attribute row must reference existing users.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_CREATED_BY");

                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MA_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("MA_DESCRIPTION");

                    b.Property<int>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_LAST_MODIFIED_BY");

                    b.Property<DateTime>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MA_LAST_MODIFIED_DATE");

                    b.Property<long>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("MA_MODEL_ID");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("MA_NAME");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("MA_TYPE");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Three indexes overlap: (Type, ModelId), the unique (Type, ModelId, Name),
                    // and ModelId on its own. Because Type leads the first two, a query filtering
                    // only by model id is served by the ModelId-only index. The unique index
                    // allows one name per model and type. Example: "Owner" may exist once as type
                    // 1 and once as type 2 for model 5, but not twice as type 1.
                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE");
                });

            // OAuth token rows are looked up by the hashed value through a unique index, and they
            // carry their own creation and expiry times.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OTK_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("ClientId")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_CLIENT_ID");

                    // Both token times are timestamp with time zone, unlike most dates in this
                    // model. Npgsql expects Kind Utc DateTime values when writing them.
                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_CREATED_DATE");

                    b.Property<DateTime>("ExpiresDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_EXPIRES_DATE");

                    b.Property<string>("Scope")
                        .HasColumnType("text")
                        .HasColumnName("OTK_SCOPE");

                    // The unique index on TokenHash rejects a second row with the same hash. Nulls
                    // stay allowed several times over, because PostgreSQL unique indexes treat
                    // nulls as distinct.
                    b.Property<string>("TokenHash")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_TOKEN_HASH");

                    // UserId is non-nullable, matching the required cascading relationship
                    // configured later.
                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("OTK_USER_ID");

                    b.Property<string>("Username")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_USERNAME");

                    b.HasKey("Id");

                    // The ExpiresDate index lets queries filtered or ordered by expiry, such as
                    // finding lapsed tokens, avoid a full scan.
                    b.HasIndex(new[] { "ExpiresDate" }, "PA_OAUTH_TOKEN_EXPIRES_DATE");

                    b.HasIndex(new[] { "TokenHash" }, "PA_OAUTH_TOKEN_HASH")
                        .IsUnique();

                    b.HasIndex(new[] { "UserId" }, "PA_OAUTH_TOKEN_USER_ID");

                    b.ToTable("PA_OAUTH_TOKENS");
                });

            // Operation status rows are the source of Up's back-fill. The script log's
            // SCL_OPERATION_ID is matched against OPE_ID, and OPE_FLAGS and OPE_END_TIME are read
            // from here.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("text")
                        .HasColumnName("OPE_ADDITIONAL_DATA");

                    // A null end time here means the back-fill leaves a null SCL_END_TIME
                    // unchanged, because its COALESCE falls back to this value.
                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("OPE_END_TIME");

                    // Flags is nullable. The back-fill treats null as 0 and copies only bit 1 of
                    // this column.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("OPE_FLAGS");

                    // The last polling time is a plain nullable column with no index.
                    b.Property<DateTime?>("LastPollingTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("OPE_LAST_POLLING_TIME");

                    b.Property<string>("Message")
                        .HasColumnType("text")
                        .HasColumnName("OPE_MESSAGE");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("OPE_NAME");

                    b.Property<string>("Parameters")
                        .HasColumnType("text")
                        .HasColumnName("OPE_PARAMETERS");

                    b.Property<string>("RequestId")
                        .HasColumnType("text")
                        .HasColumnName("OPE_REQUEST_ID");

                    // SessionId is a nullable uuid with its own index. No relationship to the
                    // session table is configured, so the database does not check that the value
                    // matches a session.
                    b.Property<Guid?>("SessionId")
                        .HasColumnType("uuid")
                        .HasColumnName("OPE_SESSION_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("OPE_START_TIME");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("OPE_USER_ID");

                    b.Property<long?>("ViewId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_VIEW_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "SessionId" }, "PA_OPERATION_STATUS_SESSION_ID");

                    // The start time index supports range and ordering queries on when operations
                    // began.
                    b.HasIndex(new[] { "StartTime" }, "PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex(new[] { "UserId" }, "PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS");
                });

            // Projects form a tree through the nullable ParentId. They also own the dashboard,
            // model and user role collections declared in the relationship blocks.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("text")
                        .HasColumnName("PRO_CONFIGURATION");

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("PRO_CREATED_DATE");

                    // The deleting user and time are stored on the row itself. DeletedBy has its
                    // own index and foreign key like the other audit users.
                    b.Property<int?>("DeletedBy")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_DELETED_BY");

                    b.Property<DateTime?>("DeletedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("PRO_DELETED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("PRO_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_FLAGS");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("PRO_LAST_MODIFIED_DATE");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("PRO_NAME");

                    // A null ParentId marks a top-level project. The self-referencing relationship
                    // configured later gives each project a ChildProjects collection.
                    b.Property<long?>("ParentId")
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_PARENT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedBy" }, "PA_PROJECT_CREATED_BY");

                    b.HasIndex(new[] { "DeletedBy" }, "PA_PROJECT_DELETED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_PROJECT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ParentId" }, "PA_PROJECT_PARENT_ID");

                    b.ToTable("PA_PROJECT");
                });

            // Roles use an integer key rather than bigint, matching the integer RoleId columns in
            // the role permission, user role and user group tables.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("ROL_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("ROL_FLAGS");

                    // Role names are capped at 255 characters and are not constrained to be
                    // unique.
                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE");

                    // The seeded role ids are 1, 2, 4, 5 and 6, so no role with id 3 is seeded.
                    // Flags hold 3, 1 or 2. In binary 3 contains both the 1 and the 2 bits, so
                    // only the first role has both bits set. Because these ids are inserted
                    // explicitly, later inserts must not assume the identity sequence has moved
                    // past them.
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
                        });
                });

            // Role permissions link a role id to a permission number. Only RoleId is indexed and
            // constrained, so the permission number is a bare integer.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("ROP_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int>("Permission")
                        .HasColumnType("integer")
                        .HasColumnName("ROP_PERMISSION_ID");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer")
                        .HasColumnName("ROP_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "RoleId" }, "PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION");

                    // There are 25 seed rows with ids 1 to 25. Role 1 has 15 permissions (1 to 17
                    // except 8 and 15), role 4 has 5, role 5 has 3, and roles 2 and 6 have 1 each.
                    // Each RoleId refers to a seeded role, which the required foreign key needs. A
                    // new seeded permission needs the next free id, 26 here, and a new migration.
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
                        });
                });

            // Scripts belong optionally to a project. They carry both a creator id and a separate
            // UserId, each indexed on its own.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Configuration")
                        .HasColumnType("text")
                        .HasColumnName("SCR_CONFIGURATION");

                    b.Property<int?>("CreatedById")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCR_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("SCR_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_FLAGS");

                    b.Property<int?>("Language")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LANGUAGE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCR_LAST_MODIFIED_DATE");

                    // The Name property is stored in SCR_TITLE, so raw SQL must use the title
                    // column for the name.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SCR_TITLE");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_PROJECT_ID");

                    // The script text is unbounded text on the row itself.
                    b.Property<string>("Text")
                        .HasColumnType("text")
                        .HasColumnName("SCR_TEXT");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_SCRIPT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_SCRIPT_PROJECT");

                    // Names must be unique within a project. Scripts with a null project fall
                    // outside the check, because PostgreSQL treats nulls as distinct.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT");
                });

            // This is the table that Up changes. Its snapshot index list already contains both
            // covering indexes, so it describes the schema after the back-fill and index rebuild.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("text")
                        .HasColumnName("SCL_ADDITIONAL_DATA");

                    // The end time is filled by Up's back-fill from the operation's end time when
                    // it was null. It is indexed alone and also included in both covering indexes.
                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCL_END_TIME");

                    // Flags is a nullable integer. Up ORs bit 1 into it from the operation's
                    // flags, and it is part of both covering indexes.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_FLAGS");

                    b.Property<string>("Log")
                        .HasColumnType("text")
                        .HasColumnName("SCL_LOG");

                    // No relationship is configured for OperationId, so the database does not
                    // require a matching operation row. Up's inner join simply skips rows without
                    // one.
                    b.Property<long?>("OperationId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_OPERATION_ID");

                    b.Property<string>("Result")
                        .HasColumnType("text")
                        .HasColumnName("SCL_RESULT");

                    // ScriptId has no configured foreign key either. It leads the script/type/id
                    // covering index.
                    b.Property<long?>("ScriptId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_SCRIPT_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCL_START_TIME");

                    // Type is nullable. Up's back-fill touches only rows where it equals 0, so a
                    // null type is never changed.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_TYPE");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_USER_ID");

                    b.HasKey("Id");

                    // A plain index on EndTime. PostgreSQL keeps it up to date whenever Up's SQL
                    // writes SCL_END_TIME.
                    b.HasIndex(new[] { "EndTime" }, "PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex(new[] { "OperationId" }, "PA_SCRIPT_LOG_OPERATION_ID");

                    // This declares the key columns and their directions. The id column alone is
                    // descending, matching the descending array that Up passes.
                    b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(new[] { false, false, true });

                    // Calling HasIndex again with the same columns and name returns the same index
                    // builder, so this call only adds the INCLUDE list that Up's IndexInclude
                    // annotation creates.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID"), new[] { "Flags", "StartTime", "EndTime", "OperationId" });

                    // IsDescending with no arguments makes every key column descending, the same
                    // as the empty descending array in Up.
                    b.HasIndex(new[] { "StartTime", "Id" }, "PA_SCRIPT_LOG_START_TIME_ID")
                        .IsDescending();

                    // The include list matches Up's annotation column for column. A difference
                    // here would make the next generated migration try to rebuild this index.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "StartTime", "Id" }, "PA_SCRIPT_LOG_START_TIME_ID"), new[] { "ScriptId", "Type", "Flags", "EndTime", "UserId" });

                    b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE");

                    // The type index carries Result as an included column, so the result text is
                    // copied into the index entry for each row alongside the key.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG");
                });

            // Sessions have both a bigint id and a separate uuid SessionId that the database
            // generates by default.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SES_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("AdditionalData")
                        .HasColumnType("text")
                        .HasColumnName("SES_ADDITIONAL_DATA");

                    b.Property<int?>("AuthenticationMethod")
                        .HasColumnType("integer")
                        .HasColumnName("SES_AUTHENTICATION_METHOD");

                    b.Property<string>("ClientVersion")
                        .HasColumnType("text")
                        .HasColumnName("SES_CLIENT_VERSION");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SES_CREATED_DATE");

                    b.Property<DateTime?>("FinishedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SES_FINISHED_DATE");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("SES_FLAGS");

                    b.Property<DateTime?>("LastAccess")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SES_LAST_ACCESS");

                    b.Property<string>("ServerVersion")
                        .HasColumnType("text")
                        .HasColumnName("SES_SERVER_VERSION");

                    // The database fills SessionId with gen_random_uuid() when an insert leaves it
                    // out. EF Core omits it while the property holds Guid.Empty, so new rows get a
                    // random uuid unless one is set.
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasColumnName("SES_SESSION_ID")
                        .HasDefaultValueSql("gen_random_uuid()");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SES_USER_ID");

                    b.Property<string>("UserIpAddress")
                        .HasColumnType("text")
                        .HasColumnName("SES_USER_IP_ADDRESS");

                    // The logon name is capped at 440 characters, the same limit as the user's
                    // logon name.
                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // Indexes on the finished date, session uuid and user id support looking
                    // sessions up by each of these. None of them is unique.
                    b.HasIndex(new[] { "FinishedDate" }, "PA_SESSION_FINISHED_DATE");

                    b.HasIndex(new[] { "SessionId" }, "PA_SESSION_SESSION_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION");
                });

            // Users use an integer key. Every user references a creator and a last modifier, which
            // are themselves users.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("USR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_BLOCKED_DATE");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("USR_CREATED_BY");

                    // The database fills the created date with CURRENT_TIMESTAMP when an insert
                    // leaves it out. EF Core omits it while the property holds default(DateTime),
                    // so an explicit value is sent whenever one is set.
                    b.Property<DateTime>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_CREATED_DATE")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("DefaultDashboard")
                        .HasColumnType("text")
                        .HasColumnName("USR_DEFAULT_DASHBOARD");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("USR_DESCRIPTION");

                    b.Property<string>("Email")
                        .HasColumnType("text")
                        .HasColumnName("USR_EMAIL");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("USR_FLAGS");

                    b.Property<string>("FullName")
                        .HasColumnType("text")
                        .HasColumnName("USR_FULL_NAME");

                    b.Property<DateTime?>("LastLoginDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_LAST_LOGIN_DATE");

                    b.Property<int>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LAST_MODIFIED_BY");

                    b.Property<DateTime>("LastModifiedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_LAST_MODIFIED_DATE")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    // The login attempts counter is nullable and has no database default.
                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The password hash is capped at 255 characters.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_USER_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_USER_LAST_MODIFIED_BY");

                    // Logon names are unique, but several users with a null logon name are
                    // accepted, because PostgreSQL treats nulls as distinct.
                    b.HasIndex(new[] { "LogOnName" }, "PA_USER_UNIQUE_LOGON_NAME")
                        .IsUnique();

                    b.ToTable("PA_USER");

                    // User 1 is its own creator and last modifier, which satisfies the two
                    // required self-referencing foreign keys without needing another user first.
                    // The fixed timestamps keep the seed values identical between model versions,
                    // so EF Core generates no update for this row. Together with the user role
                    // seed this row gets role 1.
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

            // User attributes attach key/value data to a user, optionally scoped to a dashboard,
            // model or project. Each scope has its own index.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<long?>("DashboardId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_DASHBOARD_ID");

                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UAT_KEY");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_MODEL_ID");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_PROJECT_ID");

                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("UAT_USER_ID");

                    // Value is NOT NULL and has a database default of "3". EF Core leaves it out
                    // of an insert while it is null, so the database stores "3" rather than
                    // rejecting the row. Any other string is sent as given.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasColumnName("UAT_VALUE2")
                        .HasDefaultValue("3");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DashboardId" }, "PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    b.HasIndex(new[] { "Key" }, "PA_USER_ATTRIBUTE_KEY");

                    b.HasIndex(new[] { "ModelId" }, "PA_USER_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ATTRIBUTE_PROJECT_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE");
                });

            // User groups pair a group id and a member id. Both point to DbUser in the
            // relationship block further down.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("USG_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int?>("GroupId")
                        .HasColumnType("integer")
                        .HasColumnName("USG_GROUP_ID");

                    b.Property<int?>("MemberId")
                        .HasColumnType("integer")
                        .HasColumnName("USG_MEMBER_ID");

                    b.Property<int?>("RoleId")
                        .HasColumnType("integer")
                        .HasColumnName("USG_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "GroupId" }, "PA_USER_GROUP_GROUP_ID");

                    b.HasIndex(new[] { "MemberId" }, "PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP");
                });

            // User roles assign a role to a user, optionally limited to one project through a
            // nullable ProjectId.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("URO_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("URO_PROJECT_ID");

                    b.Property<int?>("RoleId")
                        .HasColumnType("integer")
                        .HasColumnName("URO_ROLE_ID");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("URO_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ROLE_PROJECT_ID");

                    b.HasIndex(new[] { "RoleId" }, "PA_USER_ROLE_ROLE_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE");

                    // This assigns seeded role 1 to seeded user 1, without a project.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            RoleId = 1,
                            UserId = 1
                        });
                });

            // Snapshot code declares properties first and relationships in a second Entity call
            // for the same type. Entity with a name that is already registered returns the same
            // builder, so this block adds to the earlier one rather than replacing it.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // No OnDelete is given for this optional relationship, so EF Core uses
                    // ClientSetNull. Tracked dashboards get their user id set to null when the
                    // user is deleted, while the database constraint has no cascade.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // WithMany("Dashboards") names the inverse collection on DbProject, listed in
                    // the navigation block at the end.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("Dashboards")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_UI_ELEMENT_PROJECT");

                    // Navigation calls register the reference properties that the HasOne calls
                    // above created.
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

                    // This relationship supplies the Filters collection on DbModel. The constraint
                    // name PA_VIEW_MODEL follows the table name rather than the entity name.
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

                    // ClientCascade with IsRequired: EF Core deletes integration tables tracked in
                    // the context when their project is deleted, but the database constraint does
                    // not cascade. Deleting a project whose integration tables are not loaded
                    // therefore fails on the foreign key.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_INTEGRATION_TABLE_PROJECT")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastImportByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    // An optional project reference using the default ClientSetNull, so tracked
                    // store rows lose their project id when the project is deleted.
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
                    // Both audit users are required and ClientCascade. Deleting a user removes
                    // tracked attributes they created or modified, and the database rejects the
                    // delete if untracked ones remain.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    // Cascade creates ON DELETE CASCADE in the database, so deleting a model
                    // removes its attribute rows even when none are loaded.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_MODEL")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Model");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    // Tokens are removed by the database together with their user, through ON
                    // DELETE CASCADE.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_OAUTH_TOKEN_USER")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    // The operation's user reference is optional and uses the default delete
                    // behaviour. Deleting a user does not remove operation rows.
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

                    // Self-reference: ParentProject points to the parent, and ChildProjects on the
                    // parent lists the children. With the default ClientSetNull, tracked children
                    // become top-level projects when their parent is deleted.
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
                    // Role permissions are required and ClientCascade, so tracked permissions are
                    // deleted together with their role. The constraint name is used exactly as
                    // written.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Role");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    // A script has three optional user and project references, none with an
                    // explicit delete behaviour.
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
                    // UserId is the only foreign key on the script log. ScriptId and OperationId
                    // stay unconstrained columns.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // WithMany("Sessions") gives DbUser its Sessions collection. The relationship
                    // is optional, so sessions can exist with a null user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both self-references are required and ClientCascade, so every user row must
                    // name existing creator and modifier users. Seed user 1 meets this by pointing
                    // to itself.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .HasConstraintName("PA_USER_CREATED_BY")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Deleting a dashboard makes the database delete its attribute rows through ON
                    // DELETE CASCADE. Attributes without a dashboard are unaffected.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", "Dashboard")
                        .WithMany("UserAttributes")
                        .HasForeignKey("DashboardId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_DASHBOARD")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_MODEL");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_PROJECT");

                    // The user link is required and ClientCascade. Tracked attributes are deleted
                    // with their user, and untracked ones make the user delete fail.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Attributes")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_USER")
                        .OnDelete(DeleteBehavior.ClientCascade)
                        .IsRequired();

                    b.Navigation("Dashboard");

                    b.Navigation("Model");

                    b.Navigation("Project");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    // Both ends of a group membership are DbUser rows. Groups and members live in
                    // the user table, giving each user Members and Groups collections.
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
                    // Three optional references give DbProject, DbRole and DbUser their UserRoles
                    // collections.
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

            // These closing blocks register the collection navigations declared on the principal
            // side, so each inverse named in a WithMany call above has a matching entry here.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // These are the four collections that the relationships above give DbProject: child
            // projects, dashboards, models and user roles.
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

            // These are the five collections DbUser gains from the attribute, group, session and
            // user role relationships above.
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
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
