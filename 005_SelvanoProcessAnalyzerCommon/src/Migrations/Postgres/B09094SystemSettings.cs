/*
 * Adds one row, ApiRestrictedSettings, to the PA_CONFIGURATION key/value settings table when the
 * migration is applied, and removes that row when the migration is rolled back. EF Core finds the
 * class through its DbContext and Migration attributes and runs Up or Down in migration order.
 * BuildTargetModel describes the whole PostgreSQL schema as it stands once Up has run: table and
 * column mappings, keys, indexes, foreign keys and their delete rules, and the seed rows for
 * settings, roles, role permissions, the first user and that user's role. The migrations runtime
 * reads this model when it turns Up's InsertData into SQL, because Up names the columns but not
 * their types.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    [DbContext(typeof(PaContextPostgres))]
    [Migration("20260917065507_B-09094-SystemSettings")]
    /// <inheritdoc />
    public partial class B09094SystemSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Inserts the key ApiRestrictedSettings with the text [] as its value. CFG_KEY is the
            // primary key, so if a row with this key already exists the insert fails with a key
            // violation and the migration stops. No column types are passed here; they come from
            // the DbConfiguration mapping below, giving character varying(440) for the key and
            // text for the value. The pair is the same as the matching entry in the seed list
            // below, so the row and the model agree after Up.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[] { "ApiRestrictedSettings", "[]" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by primary key, so it matches at most the one ApiRestrictedSettings row and
            // leaves every other setting alone. Any value written to that key after Up is lost
            // with the row rather than restored. The SQL for this step is built against the
            // preceding migration's model, not the model described below.
            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "ApiRestrictedSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Model-wide annotations. The identifier limit of 63 matches PostgreSQL's maximum name
            // length; EF Core uses it when it has to shorten the names it derives for indexes,
            // keys and constraints, which would otherwise be cut by the server.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the key strategy for the whole model, so integer keys
            // marked ValueGeneratedOnAdd become GENERATED BY DEFAULT AS IDENTITY columns. BY
            // DEFAULT, unlike ALWAYS, accepts an explicit value on insert, which is what lets the
            // seed rows below carry fixed Ids such as role 4 or role permission 25.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Settings as key/value pairs in PA_CONFIGURATION. Every value is stored as text, so
            // numeric and boolean settings, for example a timeout of 600 or a flag of true, are
            // parsed by whichever code reads the key; the table itself checks nothing about their
            // format.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // The setting name is the primary key. PostgreSQL rejects a key longer than
                    // 440 characters with an error instead of truncating it, so a save with such a
                    // key fails.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // Unbounded text, so long values such as serialized lists fit without a length
                    // error; the column is nullable, and in PostgreSQL a null value is distinct
                    // from an empty string.
                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    // This is the only entity in the model whose primary key gets an explicit
                    // name; every other entity keeps the EF Core default of PK_ followed by its
                    // table name, for example PK_PA_UI_ELEMENT.
                    b.HasKey("Key")
                        .HasName("PK_PA_CONFIGURATION");

                    // A null schema leaves the table in the connection's default schema, as it
                    // does for every ToTable call in this model.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Seed rows the model expects to exist. The ApiRestrictedSettings entry is the
                    // pair Up inserts, so after Up the model and the table hold the same value.
                    // All values are strings, including numbers such as 5000 and 86400;
                    // boolean-like keys appear in two forms, true/false for some and 0 for others,
                    // so a reader must parse each key in the form that key uses. The three keys
                    // ending in DatabaseVersion are all seeded with the same value.
                    b.HasData(
                        new { Key = "ApiRestrictedSettings", Value = "[]" },
                        new { Key = "DatabaseBulkCopyTimeout", Value = "600" },
                        new { Key = "DatabaseBulkCopyBatchSize", Value = "5000" },
                        new { Key = "DatabaseAvailabilityMode", Value = "0" },
                        new { Key = "SessionIdleTimeout", Value = "3600" },
                        new { Key = "SessionMaximumDuration", Value = "86400" },
                        new { Key = "DeleteModelsInRecycleBinOnStartup", Value = "0" },
                        new { Key = "SandboxDatabaseConnectionString", Value = "" },
                        new { Key = "SandboxDatabaseBulkCopyTimeout", Value = "600" },
                        new { Key = "SandboxDatabaseBulkCopyBatchSize", Value = "5000" },
                        new { Key = "StartupModelLoadingMaxParallelism", Value = "2" },
                        new { Key = "AllowExternalDatasources", Value = "true" },
                        new { Key = "ServiceProviderLocation", Value = "" },
                        new { Key = "SAMLMetadataUrl", Value = "" },
                        new { Key = "SAMLUserIdAttribute", Value = "" },
                        new { Key = "SAMLEncryptionCertificate", Value = "" },
                        new { Key = "SAMLSigningCertificate", Value = "" },
                        new { Key = "DefaultUiLanguage", Value = "" },
                        new { Key = "NumberOfParallelModelReaders", Value = "4" },
                        new { Key = "AllowNonTemporaryETLTargetTable", Value = "false" },
                        new { Key = "AuthenticationMethod", Value = "1" },
                        new { Key = "LDAPConnectionString", Value = "" },
                        new { Key = "LDAPUserFilter", Value = "" },
                        new { Key = "LDAPUserSearchBase", Value = "" },
                        new { Key = "LDAPUserIdAttributeName", Value = "" },
                        new { Key = "LDAPServerUserName", Value = "" },
                        new { Key = "LDAPServerPassword", Value = "" },
                        new { Key = "SmtpServer", Value = "" },
                        new { Key = "SmtpPort", Value = "25" },
                        new { Key = "SmtpAuthenticationUsername", Value = "" },
                        new { Key = "SmtpAuthenticationPassword", Value = "" },
                        new { Key = "SmtpEnableSSL", Value = "false" },
                        new { Key = "SmtpFromAddress", Value = "" },
                        new { Key = "RedshiftConnectionString", Value = "" },
                        new { Key = "SqlServerConnectionString", Value = "" },
                        new { Key = "SnowflakeConnectionString", Value = "" },
                        new { Key = "QueryTimeout", Value = "300" },
                        new { Key = "DefaultDataSource", Value = "Snowflake" },
                        new { Key = "OpenAIAPIKey", Value = "" },
                        new { Key = "OpenAIUrl", Value = "https://api.openai.com/v1/chat/completions" },
                        new { Key = "OpenAIDefaultModelName", Value = "" },
                        new { Key = "CacheOnlyPrimaryKeysForFilters", Value = "0" },
                        new { Key = "DatabaseVersion", Value = "106" },
                        new { Key = "InitializationScriptDatabaseVersion", Value = "106" },
                        new { Key = "MinimumDatabaseVersion", Value = "106" },
                        new { Key = "DefaultColorPalette", Value = "" },
                        new { Key = "ExternalOAuthServerConfiguration", Value = "" },
                        new { Key = "BuiltInOAuthServerConfiguration", Value = "" },
                        new { Key = "McpServerConfiguration", Value = "" },
                        new { Key = "AIAgentDefaultModelName", Value = "" },
                        new { Key = "ContentTranslations", Value = "" },
                        new { Key = "DefaultCortexAgentsModelName", Value = "" });
                });

            // DbDashboard is stored in PA_UI_ELEMENT with UIE_-prefixed columns. LINQ queries use
            // the property names below, while raw SQL has to use the column names, so the two must
            // not be mixed up when editing either.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // Key column. Together with the identity setting that follows, an entity added
                    // with Id 0 has the column left out of the INSERT; PostgreSQL assigns the next
                    // identity value and EF Core reads it back into the entity.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    // Applies the identity strategy to this key explicitly; every entity below
                    // with a generated Id repeats the same call for its own key.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Nullable integer that the relationships section ties to PA_USER; a null
                    // value means no creator is recorded and does not fail the foreign-key check.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // timestamp without time zone keeps the value exactly as written, with no
                    // offset, so the stored value carries no record of which time zone produced
                    // it.
                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("UIE_DESCRIPTION");

                    // Identifier is unbounded text with no index and no uniqueness rule, unlike
                    // Name, which is covered by the per-project unique index.
                    b.Property<string>("Identifier")
                        .HasColumnType("text")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    // Capped at 440 characters; together with ProjectId it forms the unique index
                    // declared below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    // Nullable bigint. Since PostgreSQL treats nulls as distinct in a unique
                    // index, dashboards with a null ProjectId never conflict with each other on
                    // name.
                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // PropertiesString maps to UIE_PROPERTIES as unbounded text, so its content is
                    // opaque to the database and cannot be indexed or checked here.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    // Nullable integer, indexed on its own below; the model declares no
                    // relationship or check for it, so any integer or null is accepted.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_TYPE");

                    // Surrogate key Id only; uniqueness of names is handled by a separate index
                    // rather than by the key.
                    b.HasKey("Id");

                    // PostgreSQL does not index foreign-key columns by itself, so these
                    // single-column indexes let lookups by user or project, and the checks run
                    // when a referenced user or project is deleted, use an index rather than scan
                    // the table.
                    b.HasIndex(new[] { "CreatedBy" }, "PA_UI_ELEMENT_CREATED_BY");
                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_UI_ELEMENT_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ProjectId" }, "PA_UI_ELEMENT_PROJECT_ID");
                    b.HasIndex(new[] { "Type" }, "PA_UI_ELEMENT_TYPE");

                    // Names are unique within a project: a second dashboard named Overview in
                    // project 12 is rejected, while the same name in project 13, or with a null
                    // project, is accepted.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // DbFilter is stored in PA_VIEW with VIE_ columns; the RulesJson property maps to
            // VIE_CONFIGURATION, so the column name and the property name differ.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    // Same identity-backed bigint key pattern as the dashboard entity above.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Audit user columns are nullable integers; they point at PA_USER through the
                    // relationships declared later in this method.
                    b.Property<int?>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("VIE_DESCRIPTION");

                    // Nullable integer with no default in the model, so an entity with no value
                    // stores null rather than 0, and a query testing Flags = 0 does not match such
                    // rows.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    // Links a filter to a model. No unique index exists on this entity, so several
                    // filters in the same model may share a name.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // Rules are kept as text; the database stores whatever string is written and
                    // does not validate its structure.
                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_VIEW_CREATED_BY");
                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_VIEW_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ModelId" }, "PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // Integration tables stored in PA_INTEGRATION_TABLE. ProjectId is this entity's only
            // non-nullable foreign key, so every row belongs to a project.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Configuration and Log are unbounded text columns, so large payloads fit
                    // without a length error.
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

                    // The only date in this entity stored as timestamp with time zone; PostgreSQL
                    // normalizes such values to UTC, while the other dates here are stored exactly
                    // as given.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // Limited to 40 characters; PostgreSQL rejects a longer string, so a save
                    // carrying one fails.
                    b.Property<string>("LastChangeCommitToken")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_TOKEN");

                    b.Property<int?>("LastImportById")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_LAST_IMPORT_BY");

                    b.Property<DateTime?>("LastImportDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("ITA_LAST_IMPORT_DATE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("integer")
                        .HasColumnName("ITA_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("ITA_LAST_MODIFIED_DATE");

                    b.Property<string>("Log")
                        .HasColumnType("text")
                        .HasColumnName("ITA_LOG");

                    // The row and column counts and limits are nullable bigints. A null here is
                    // distinct from 0 in queries: SUM skips it and a test for = 0 does not match
                    // it.
                    b.Property<long?>("MaxNumColumns")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_COLUMNS");

                    b.Property<long?>("MaxNumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_ROWS");

                    // Capped at 440 characters and part of the per-project unique index below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("ITA_NAME");

                    b.Property<long?>("NumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_NUM_ROWS");

                    // A non-nullable long, so EF Core cannot save a row without a project value;
                    // the required relationship below enforces the same in the database.
                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    // Each user and project foreign-key column has its own index, so deletes of
                    // referenced users or projects can find dependent rows quickly.
                    b.HasIndex(new[] { "CreatedById" }, "PA_INTEGRATION_TABLE_CREATED_BY");
                    b.HasIndex(new[] { "LastImportById" }, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");
                    b.HasIndex(new[] { "LastModifiedById" }, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ProjectId" }, "PA_INTEGRATION_TABLE_PROJECT_ID");

                    // Because ProjectId is never null here, only rows with a null Name escape this
                    // check; two tables named Orders in project 3 are rejected.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // Key/value entries in PA_KEY_VALUE_STORE, optionally tied to a project. Unlike
            // PA_CONFIGURATION, rows have a surrogate Id and no index covers Key, so the same key
            // may appear more than once, even within one project.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("KVS_KEY");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_PROJECT_ID");

                    // Nullable integer with no relationship or check declared, so any integer or
                    // null is accepted.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("KVS_TYPE");

                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("KVS_VALUE");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "ProjectId" }, "PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

            // Models stored in PA_MODEL. Several properties are named differently from their
            // columns, for example CreatorId maps to MOD_CREATED_BY and NEventTypes to
            // MOD_NUM_ACTIVITIES, which matters when writing raw SQL.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Archive audit columns, nullable; ArchivedByUserId has an index-free column
                    // with no relationship declared in this model.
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

                    // The only non-nullable flags column in the model. With ValueGeneratedOnAdd
                    // and a default of 0, EF Core leaves MOD_FLAGS out of the INSERT when the
                    // entity's value is 0 and the database default supplies 0; any other value is
                    // written as set. Being non-null also means the unique-index filter below
                    // always gets a definite answer from its <> 1 test.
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

                    // Counters are nullable bigints; the column names spell out what the shortened
                    // property names abbreviate, for example NCaseAttributes maps to
                    // MOD_NUM_CASE_ATTRIBUTE_TYPES.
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

                    // Capped at 440 characters and part of the filtered unique index below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("MOD_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_PROJECT_ID");

                    b.HasKey("Id");

                    // One index per foreign-key column, as in the other entities, to support
                    // lookups and delete checks.
                    b.HasIndex(new[] { "CreatorId" }, "PA_MODEL_CREATED_BY");
                    b.HasIndex(new[] { "LastModifierId" }, "PA_MODEL_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ProjectId" }, "PA_MODEL_PROJECT_ID");

                    // A partial unique index: only rows with a project, a name and MOD_FLAGS other
                    // than 1 are checked. Two models named Sales in project 7 are rejected when
                    // both have flags 0, but accepted when one of them has flags 1, since that row
                    // is left out of the index. A query that relies on names being unique has to
                    // apply the same three conditions.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Named attributes of a model, stored in PA_MODEL_ATTRIBUTE. Unlike most entities
            // here, its audit columns, model link and type are non-nullable, so every attribute
            // records who created and last changed it.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // IsRequired makes MA_CONTENT NOT NULL, so saving an attribute with null
                    // Content fails in the database.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("MA_CONTENT");

                    // Non-nullable int; the required relationship declared later means it must
                    // name an existing user.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_CREATED_BY");

                    // Non-nullable DateTime with no database default, so whatever the entity holds
                    // is written, including DateTime's default value if the caller never sets it.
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

                    // Required and capped at 440 characters; it is the last column of the unique
                    // index below.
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
                    // Lookup index led by Type. A B-tree on (Type, ModelId) serves filters on both
                    // columns but not on ModelId alone, which is why a separate ModelId-only index
                    // is declared further down.
                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Names are unique per model and type: model 5 can hold two attributes named
                    // Owner only if their Type values differ.
                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    // Serves lookups by model alone and the cascade delete from PA_MODEL declared
                    // later, which has to find every attribute row of the deleted model.
                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // Tokens stored in PA_OAUTH_TOKENS, each tied to a user through a required, cascading
            // relationship declared later.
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

                    // Created and expiry dates are non-nullable and use timestamp with time zone,
                    // so every token has both and PostgreSQL stores them normalized to UTC.
                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_CREATED_DATE");

                    b.Property<DateTime>("ExpiresDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_EXPIRES_DATE");

                    b.Property<string>("Scope")
                        .HasColumnType("text")
                        .HasColumnName("OTK_SCOPE");

                    // Capped at 440 characters and covered by the unique index below.
                    b.Property<string>("TokenHash")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_TOKEN_HASH");

                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("OTK_USER_ID");

                    // Username is a separate column of up to 440 characters with no relationship
                    // of its own; only UserId is linked to PA_USER.
                    b.Property<string>("Username")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_USERNAME");

                    b.HasKey("Id");

                    // Supports range queries on expiry, such as selecting tokens whose ExpiresDate
                    // is earlier than a given instant, without scanning the table.
                    b.HasIndex(new[] { "ExpiresDate" }, "PA_OAUTH_TOKEN_EXPIRES_DATE");

                    // Unique on TokenHash, so a lookup by this value finds at most one row; rows
                    // with a null value do not conflict, since PostgreSQL treats nulls as
                    // distinct.
                    b.HasIndex(new[] { "TokenHash" }, "PA_OAUTH_TOKEN_HASH")
                        .IsUnique();

                    b.HasIndex(new[] { "UserId" }, "PA_OAUTH_TOKEN_USER_ID");

                    b.ToTable("PA_OAUTH_TOKENS", (string)null);
                });

            // Operation records in PA_OPERATION_STATUS. Only UserId has a relationship; ModelId,
            // ViewId and SessionId are plain columns, so the database does not check that they
            // refer to existing rows.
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

                    // Start, end and polling times are nullable timestamps without time zone;
                    // StartTime is indexed below for time-ordered queries.
                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("OPE_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("OPE_FLAGS");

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

                    // Nullable uuid, indexed below; it has the same type as PA_SESSION's
                    // SES_SESSION_ID, but no constraint ties the two columns together.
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
                    b.HasIndex(new[] { "StartTime" }, "PA_OPERATION_STATUS_START_TIME");
                    b.HasIndex(new[] { "UserId" }, "PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Projects in PA_PROJECT, arranged as a tree through ParentId, which refers back to
            // this same table.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // ConfigurationJson maps to PRO_CONFIGURATION as unbounded text; the database
                    // does not check its structure.
                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("text")
                        .HasColumnName("PRO_CONFIGURATION");

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("PRO_CREATED_DATE");

                    // Deletion audit columns are nullable; DeletedBy has its own index and
                    // relationship like the other user columns.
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

                    // Nullable bigint; a null means the project has no parent. The
                    // self-referencing relationship for it is declared in the relationships
                    // section.
                    b.Property<long?>("ParentId")
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_PARENT_ID");

                    b.HasKey("Id");

                    // One index per foreign-key column, including ParentId, so finding a project's
                    // children uses an index.
                    b.HasIndex(new[] { "CreatedBy" }, "PA_PROJECT_CREATED_BY");
                    b.HasIndex(new[] { "DeletedBy" }, "PA_PROJECT_DELETED_BY");
                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_PROJECT_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ParentId" }, "PA_PROJECT_PARENT_ID");

                    b.ToTable("PA_PROJECT", (string)null);
                });

            // Roles in PA_ROLE. The key is a 32-bit integer, unlike the bigint keys of most other
            // entities, and is referenced by role permissions, user roles and user groups.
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

                    // Limited to 255 characters, shorter than the 440 used for most name columns
                    // in this model.
                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE", (string)null);

                    // Seed roles carry fixed Ids 1, 2, 4, 5 and 6. The Ids are not contiguous, so
                    // code must match roles by Id, not by position. Role 1 is the one assigned to
                    // the seeded user further down.
                    b.HasData(
                        new { Id = 1, Flags = 3, Name = "Administrator" },
                        new { Id = 2, Flags = 1, Name = "ModelCreator" },
                        new { Id = 4, Flags = 2, Name = "Designer" },
                        new { Id = 5, Flags = 2, Name = "Analyzer" },
                        new { Id = 6, Flags = 2, Name = "Viewer" });
                });

            // Permission grants per role, stored in PA_ROLE_PERMISSION; each row pairs one role Id
            // with one integer permission value.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("ROP_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Permission maps to ROP_PERMISSION_ID; no relationship is declared for it, so
                    // the database accepts any integer here.
                    b.Property<int>("Permission")
                        .HasColumnType("integer")
                        .HasColumnName("ROP_PERMISSION_ID");

                    b.Property<int>("RoleId")
                        .HasColumnType("integer")
                        .HasColumnName("ROP_ROLE_ID");

                    b.HasKey("Id");

                    // Indexes RoleId so loading a role's permissions, and the delete check on
                    // PA_ROLE, can use an index.
                    b.HasIndex(new[] { "RoleId" }, "PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // Seed grants, 25 rows with fixed Ids. Role 1 receives 15 permission values (1
                    // to 7, 9 to 14, 16 and 17), role 2 one, role 4 five, role 5 three and role 6
                    // one; for example role 5 holds values 1, 6 and 17. Each new seed row needs an
                    // unused Id, since Id is the primary key.
                    b.HasData(
                        new { Id = 1, Permission = 1, RoleId = 1 },
                        new { Id = 2, Permission = 2, RoleId = 1 },
                        new { Id = 3, Permission = 3, RoleId = 1 },
                        new { Id = 4, Permission = 4, RoleId = 1 },
                        new { Id = 5, Permission = 5, RoleId = 1 },
                        new { Id = 6, Permission = 6, RoleId = 1 },
                        new { Id = 7, Permission = 7, RoleId = 1 },
                        new { Id = 8, Permission = 9, RoleId = 1 },
                        new { Id = 9, Permission = 10, RoleId = 1 },
                        new { Id = 10, Permission = 11, RoleId = 1 },
                        new { Id = 11, Permission = 12, RoleId = 1 },
                        new { Id = 12, Permission = 13, RoleId = 1 },
                        new { Id = 13, Permission = 14, RoleId = 1 },
                        new { Id = 14, Permission = 16, RoleId = 1 },
                        new { Id = 15, Permission = 17, RoleId = 1 },
                        new { Id = 16, Permission = 4, RoleId = 2 },
                        new { Id = 17, Permission = 1, RoleId = 4 },
                        new { Id = 18, Permission = 2, RoleId = 4 },
                        new { Id = 19, Permission = 4, RoleId = 4 },
                        new { Id = 20, Permission = 6, RoleId = 4 },
                        new { Id = 21, Permission = 17, RoleId = 4 },
                        new { Id = 22, Permission = 1, RoleId = 5 },
                        new { Id = 23, Permission = 6, RoleId = 5 },
                        new { Id = 24, Permission = 17, RoleId = 5 },
                        new { Id = 25, Permission = 1, RoleId = 6 });
                });

            // Scripts stored in PA_SCRIPT. The Name property maps to SCR_TITLE, and names are
            // unique per project through the index below.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Configuration and Text are unbounded text columns; the script body itself is
                    // kept in SCR_TEXT.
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

                    // Nullable integer with no relationship or check declared, so any integer or
                    // null is accepted.
                    b.Property<int?>("Language")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LANGUAGE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCR_LAST_MODIFIED_DATE");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SCR_TITLE");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_PROJECT_ID");

                    b.Property<string>("Text")
                        .HasColumnType("text")
                        .HasColumnName("SCR_TEXT");

                    // A fourth user column alongside the audit pair; it has its own index and no
                    // relationship is declared for it in this model.
                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_SCRIPT_CREATED_BY");
                    b.HasIndex(new[] { "LastModifiedById" }, "PA_SCRIPT_LAST_MODIFIED_BY");
                    b.HasIndex(new[] { "ProjectId" }, "PA_SCRIPT_PROJECT");
                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_USER");

                    // Names are unique per project; scripts with a null ProjectId do not conflict
                    // with each other on name, since PostgreSQL treats nulls as distinct.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Script run records stored in PA_SCRIPT_LOG. Only UserId has a declared relationship;
            // ScriptId and OperationId are indexed bigints with no foreign key, so deleting a
            // script or operation is not blocked by its log rows.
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

                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCL_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_FLAGS");

                    // Log and Result are unbounded text and can be large.
                    b.Property<string>("Log")
                        .HasColumnType("text")
                        .HasColumnName("SCL_LOG");

                    b.Property<long?>("OperationId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_OPERATION_ID");

                    b.Property<string>("Result")
                        .HasColumnType("text")
                        .HasColumnName("SCL_RESULT");

                    b.Property<long?>("ScriptId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_SCRIPT_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCL_START_TIME");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_TYPE");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCL_USER_ID");

                    b.HasKey("Id");

                    // EndTime index supports queries that find runs finished before or after a
                    // given time.
                    b.HasIndex(new[] { "EndTime" }, "PA_SCRIPT_LOG_END_TIME");
                    b.HasIndex(new[] { "OperationId" }, "PA_SCRIPT_LOG_OPERATION_ID");

                    // Composite index with Id descending: entries are ordered by script, then
                    // type, then newest Id first. A query for script 8 and type 2 ordered by Id
                    // descending can read the index in stored order without a sort step.
                    b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(false, false, true);

                    // Calling HasIndex again with the same columns and name returns the same
                    // index, so this adds INCLUDE columns to it instead of creating a second one.
                    // Included columns sit in the index leaf entries but are not part of the key,
                    // so a query reading only them and the key columns can be answered from the
                    // index.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID"), new[] { "Flags", "StartTime", "EndTime", "OperationId" });

                    // IsDescending with no arguments makes every column descending: newest
                    // StartTime first, ties broken by the highest Id.
                    b.HasIndex(new[] { "StartTime", "Id" }, "PA_SCRIPT_LOG_START_TIME_ID")
                        .IsDescending();

                    // Adds payload columns to the start-time index the same way, so recent-run
                    // listings that need only these columns avoid reading the table rows.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "StartTime", "Id" }, "PA_SCRIPT_LOG_START_TIME_ID"), new[] { "ScriptId", "Type", "Flags", "EndTime", "UserId" });

                    b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE");

                    // Adds covering columns to the Type index, including the Result text, so
                    // queries by type that read them can stay on the index.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Sessions stored in PA_SESSION, linked to users through the Sessions collection
            // declared in the relationships section.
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

                    // Nullable integer with no relationship or check declared.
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

                    // SessionId is not the key; Id is. When an entity is added with Guid.Empty, EF
                    // Core leaves the column out and PostgreSQL's gen_random_uuid() supplies a
                    // random UUID, which is read back into the entity. The index on it below is
                    // not unique.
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

                    // Capped at 440 characters like the user table's logon name; it is a plain
                    // column with no relationship.
                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // FinishedDate, SessionId and UserId each have an index, so lookups by session
                    // id, by user and by finish time avoid table scans.
                    b.HasIndex(new[] { "FinishedDate" }, "PA_SESSION_FINISHED_DATE");
                    b.HasIndex(new[] { "SessionId" }, "PA_SESSION_SESSION_ID");
                    b.HasIndex(new[] { "UserId" }, "PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // Users stored in PA_USER. CreatedByUserId and LastModifiedByUserId are required and
            // refer back to this same table, so every user row names an existing user as its
            // creator and last modifier.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("USR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Nullable timestamp; no index covers it, so queries filtering on it scan the
                    // table.
                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_BLOCKED_DATE");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("USR_CREATED_BY");

                    // Non-nullable date with a database default of CURRENT_TIMESTAMP. An entity
                    // left at DateTime's default value has the column left out of the INSERT and
                    // gets the transaction's start time, converted to the session's time zone
                    // because the column stores no offset.
                    b.Property<DateTime>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_CREATED_DATE")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // DefaultDashboard is text, not a foreign key, so the database does not check
                    // it against PA_UI_ELEMENT.
                    b.Property<string>("DefaultDashboard")
                        .HasColumnType("text")
                        .HasColumnName("USR_DEFAULT_DASHBOARD");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("USR_DESCRIPTION");

                    b.Property<string>("Email")
                        .HasColumnType("text")
                        .HasColumnName("USR_EMAIL");

                    // Nullable integer with no default in the model, so an unset value is stored
                    // as null.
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

                    // Same database default as CreatedDate, but it applies only on insert; an
                    // UPDATE writes whatever the entity holds, so code that changes a user has to
                    // set this value itself.
                    b.Property<DateTime>("LastModifiedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_LAST_MODIFIED_DATE")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Capped at 440 characters and covered by the unique index below.
                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // Limited to 255 characters; a longer value is rejected by PostgreSQL on save.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    // Indexes on the two self-referencing user columns support the delete checks
                    // on PA_USER.
                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_USER_CREATED_BY");
                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_USER_LAST_MODIFIED_BY");
                    // Logon names are unique: a second user with the logon name Administrator
                    // cannot be inserted. Rows with a null LogOnName do not conflict with each
                    // other.
                    b.HasIndex(new[] { "LogOnName" }, "PA_USER_UNIQUE_LOGON_NAME")
                        .IsUnique();

                    b.ToTable("PA_USER", (string)null);

                    // The seeded user has Id 1 and names itself as creator and last modifier; the
                    // foreign-key check runs after the row is inserted, so the row satisfies its
                    // own required references. Both dates are given as fixed values rather than
                    // left to the database defaults, so the seed row is the same every time the
                    // model is built.
                    b.HasData(
                        new { Id = 1, CreatedByUserId = 1, CreatedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), LastModifiedByUserId = 1, LastModifiedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), LogOnName = "Administrator", PasswordHash = "JoqYnjEaPhamr6jntlqXbuOE5V5TbFOCprROfoQgOXie3wsOXNwpGyPF4ZihbNwj" });
                });

            // Per-user key/value entries stored in PA_USER_ATTRIBUTE, optionally scoped to a
            // dashboard, model or project. The value column is named UAT_VALUE2.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Dashboard, model and project scopes are nullable bigints, each with its own
                    // relationship and index.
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

                    // Non-nullable int; the required relationship below means it must name an
                    // existing user.
                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("UAT_USER_ID");

                    // Required, with a database default of the text 3. When the entity's Value is
                    // null on insert, EF Core leaves the column out and PostgreSQL stores that
                    // default; on update a null value fails the NOT NULL rule.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasColumnName("UAT_VALUE2")
                        .HasDefaultValue("3");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DashboardId" }, "PA_USER_ATTRIBUTE_DASHBOARD_ID");
                    // Key has a non-unique index, so a user may hold several rows with the same
                    // key, for example one per dashboard.
                    b.HasIndex(new[] { "Key" }, "PA_USER_ATTRIBUTE_KEY");
                    b.HasIndex(new[] { "ModelId" }, "PA_USER_ATTRIBUTE_MODEL_ID");
                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ATTRIBUTE_PROJECT_ID");
                    b.HasIndex(new[] { "UserId" }, "PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE", (string)null);
                });

            // Membership rows in PA_USER_GROUP linking two DbUser rows: GroupId names the user
            // acting as the group and MemberId the user inside it. RoleId is a plain integer with
            // no relationship declared.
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

                    // Indexes both user columns so a group's members and a member's groups can
                    // each be found without a scan.
                    b.HasIndex(new[] { "GroupId" }, "PA_USER_GROUP_GROUP_ID");
                    b.HasIndex(new[] { "MemberId" }, "PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

            // Role assignments stored in PA_USER_ROLE; user, role and project are all nullable, so
            // a row may leave any of them unset.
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

                    // One index per foreign-key column, so loading a user's, role's or project's
                    // assignments uses an index.
                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ROLE_PROJECT_ID");
                    b.HasIndex(new[] { "RoleId" }, "PA_USER_ROLE_ROLE_ID");
                    b.HasIndex(new[] { "UserId" }, "PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // Assigns seeded user 1 the role with Id 1, named Administrator in the role
                    // seed above; ProjectId is left null in this row.
                    b.HasData(
                        new { Id = 1, RoleId = 1, UserId = 1 });
                });

            // Relationships follow. Each HasOne names the navigation on the dependent, the
            // foreign-key property configured above and the constraint name used in the database.
            // WithMany() without a name means the principal has no collection back to this entity;
            // WithMany("Dashboards") means DbProject has one. Calling Entity again for a type adds
            // to its earlier configuration.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // No OnDelete is given, so EF Core's default for an optional relationship
                    // applies: the database constraint takes no action, and deleting a user still
                    // referenced as a dashboard's creator fails unless those dashboards are
                    // loaded, in which case EF Core first sets their CreatedBy to null.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // The project end exposes these dashboards as its Dashboards collection; the
                    // same default delete rule applies, so deleting a project with dashboards
                    // fails unless the loaded dashboards are detached first.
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

                    // Filters appear on the model as its Filters collection; with the default
                    // delete rule a model with filters cannot be deleted until they are removed
                    // or, when loaded, their ModelId is cleared.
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
                    // Three separate user references, each with its own constraint; none has a
                    // collection on DbUser.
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

                    // Required with NoAction: deleting a project that still has integration tables
                    // fails in the database, and EF Core does not delete or change loaded
                    // integration tables on its own, so those rows have to be removed or moved
                    // first.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_INTEGRATION_TABLE_PROJECT");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastImportByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    // Optional link with the default delete rule; entries tied to a project block
                    // that project's deletion unless their ProjectId is cleared first.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_KEY_VALUE_STORE_PROJECT");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    // The creator and last-modifier relationships use CreatorId and
                    // LastModifierId, the property names configured above for MOD_CREATED_BY and
                    // MOD_LAST_MODIFIED_BY.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatorId")
                        .HasConstraintName("PA_MODEL_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifierId")
                        .HasConstraintName("PA_MODEL_LAST_MODIFIED_BY");

                    // Models appear on the project as its Models collection; the default delete
                    // rule applies here too.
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
                    // Required with NoAction: a user who created a model attribute cannot be
                    // deleted while that attribute exists.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID");

                    // Same rule for the last modifier: the user must stay as long as any attribute
                    // names them.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID");

                    // Cascade: deleting a model removes its attributes, in the database through ON
                    // DELETE CASCADE and in EF Core for attributes it has loaded. Deleting model 5
                    // with three attributes leaves no attribute rows that point at model 5.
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
                    // Required and cascading: deleting a user also deletes every token row with
                    // that UserId.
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
                    // Optional link with the default delete rule, so a user with operation records
                    // cannot be deleted until those rows are cleared or, if loaded, their UserId
                    // is set to null.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_OPERATION_STATUS_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    // The creator, deleter and last-modifier references each get their own
                    // constraint and no collection on DbUser.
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

                    // Self-reference: ParentProject and ChildProjects are the two ends of the same
                    // foreign key. With the default delete rule, deleting a project that still has
                    // child projects fails in the database unless the loaded children have
                    // ParentId set to null first.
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
                    // Required with NoAction: a role cannot be deleted while permission rows still
                    // point at it; the RolePermissions collection on DbRole is the other end.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE");

                    b.Navigation("Role");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    // Creator, modifier and project references for scripts, all optional and with
                    // the default delete rule.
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
                    // The only relationship of the log entity; its ScriptId and OperationId have
                    // none.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Sessions appear on the user as the Sessions collection; with the default
                    // rule a user with sessions cannot be deleted until those rows are cleared.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both self-references on users use NoAction and are required, so deleting a
                    // user who created or last modified another user fails until those rows name
                    // someone else.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_USER_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Cascade: deleting a dashboard removes the user attribute rows scoped to it.
                    // The model and project links below keep the default rule instead, so those
                    // deletes are not cascaded.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", "Dashboard")
                        .WithMany("UserAttributes")
                        .HasForeignKey("DashboardId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("PA_USER_ATTRIBUTE_DASHBOARD");

                    // Optional model and project scopes with the default delete rule; attributes
                    // scoped to a model or project block its deletion unless cleared first.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_MODEL");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_USER_ATTRIBUTE_PROJECT");

                    // Required with NoAction, so deleting a user with attribute rows fails until
                    // those rows are removed; the Attributes collection on DbUser is the other
                    // end.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Attributes")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_USER_ATTRIBUTE_USER");

                    b.Navigation("Dashboard");

                    b.Navigation("Model");

                    b.Navigation("Project");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    // Both ends point at DbUser: Members is the collection on the user acting as
                    // group and Groups the collection on the member, so one user row can appear on
                    // either side.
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
                    // Project, role and user each expose these rows through a UserRoles
                    // collection; all three links are optional with the default delete rule.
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

            // Inverse collections last: these calls register the collection navigations named in
            // the WithMany calls above, such as a dashboard's UserAttributes.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            // Registers the model's Filters collection, the inverse of the DbFilter to DbModel
            // link.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // Registers the project's four collections, matching the WithMany names used for child
            // projects, dashboards, models and user roles.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            // Registers the role's two collections, the inverses of the role permission and user
            // role links.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            // Registers the five collections on DbUser: attributes, both sides of group
            // membership, sessions and user roles.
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
