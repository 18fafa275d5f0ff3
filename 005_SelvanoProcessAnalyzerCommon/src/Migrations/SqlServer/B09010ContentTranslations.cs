/*
 * Adds one configuration row, keyed ContentTranslations with a quoted empty value, to
 * PA_CONFIGURATION when applied, and removes rows with that key when rolled back. The migration
 * runner calls Up or Down; the DbContext attribute ties the class to the SQL Server context, and
 * the Migration attribute supplies the identifier that orders it among the other migrations and is
 * recorded in the history table once applied. BuildTargetModel describes the whole relational
 * model as it stands after this step: every entity's columns, keys, indexes, seed rows and
 * relationships. It names entity types by string rather than through the entity classes. Entity
 * Framework compares this stored model, seed data included, with the next model when a later
 * migration is scaffolded.
 */
using System;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20260520061219_B-09010-ContentTranslations")]
    public class B09010ContentTranslations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the key and value columns are supplied, so the CFG_ID identity column assigns
            // the id. The value is a string made of two single-quote characters, the same form the
            // empty settings take in the seed rows further down. The CFG_KEY index is not unique,
            // so nothing in the table itself prevents a second row with this key.
            migrationBuilder.InsertData("PA_CONFIGURATION", new[] { "CFG_KEY", "CFG_VALUE" }, new object[] { "ContentTranslations", "''" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches on CFG_KEY rather than CFG_ID, so the row is found whatever id the identity
            // gave it in Up. Every row holding that key is deleted. The trailing null leaves the
            // schema at the default.
            migrationBuilder.DeleteData("PA_CONFIGURATION", "CFG_KEY", "ContentTranslations", null);
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The CI_AS collation makes string comparison case-insensitive and accent-sensitive
            // across the database. The unique name indexes below therefore treat 'Sales' and
            // 'SALES' as the same name within a project. EF uses the 128-character identifier
            // limit when it generates names for keys, indexes and constraints.
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "10.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes an identity column starting at 1 and stepping by 1 the model-wide default for
            // generated keys. Each entity below restates the same seed and step on its own Id
            // property.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder, 1L, 1);

            // Settings table with one row per named setting. The value sits in a single
            // sql_variant column, so rows can carry values of different SQL types under one
            // schema. The seed rows define the settings every new database starts with.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // ValueGeneratedOnAdd means EF leaves CFG_ID out of ordinary inserts and reads
                    // back the value SQL Server assigns. Seed rows carry explicit ids, which EF
                    // inserts with identity insert switched on for the table.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("CFG_ID");

                    // With seed 1 and step 1, the first row inserted without an id gets 1 and the
                    // next gets 2. Explicitly inserted seed ids move the identity forward, so
                    // generated ids continue above the highest id already present.
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // At two bytes per nvarchar character, 440 characters take at most 880 bytes.
                    // That stays under SQL Server's 900-byte limit for a clustered index key, so
                    // the column can serve as an index key, as PA_CONFIGURATION_KEY does.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    // Mapped as object onto sql_variant, so each stored value keeps its SQL base
                    // type alongside the data. Every seed value here is a string wrapped in
                    // literal single quotes. For example, SmtpPort is stored as the four
                    // characters '25', quotes included.
                    b.Property<object>("ObjectValue")
                        .HasColumnType("sql_variant")
                        .HasColumnName("CFG_VALUE");

                    // The primary key is the surrogate id, not the setting name. Lookups by name
                    // go through the separate, non-unique index below.
                    b.HasKey("Id");

                    // This index speeds lookups by CFG_KEY but does not enforce uniqueness, so
                    // more than one row with the same key can exist.
                    b.HasIndex(new[] { "Key" }, "PA_CONFIGURATION_KEY");

                    // The null schema argument keeps the table in the connection's default schema;
                    // the same holds for every ToTable call below.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Forty-nine rows with ids 1 to 49. Row 49 carries the same key and value that
                    // Up inserts. Settings with no value hold two quote characters rather than
                    // null or an empty string. If a later model changes or drops one of these
                    // rows, EF emits an update or delete for it in that later migration.
                    b.HasData(
                        new { Id = 1, Key = "DatabaseBulkCopyTimeout", ObjectValue = "'600'" },
                        new { Id = 2, Key = "DatabaseBulkCopyBatchSize", ObjectValue = "'5000'" },
                        new { Id = 3, Key = "DatabaseAvailabilityMode", ObjectValue = "'0'" },
                        new { Id = 4, Key = "SessionIdleTimeout", ObjectValue = "'3600'" },
                        new { Id = 5, Key = "SessionMaximumDuration", ObjectValue = "'86400'" },
                        new { Id = 6, Key = "DeleteModelsInRecycleBinOnStartup", ObjectValue = "'0'" },
                        new { Id = 7, Key = "SandboxDatabaseConnectionString", ObjectValue = "''" },
                        new { Id = 8, Key = "SandboxDatabaseBulkCopyTimeout", ObjectValue = "'600'" },
                        new { Id = 9, Key = "SandboxDatabaseBulkCopyBatchSize", ObjectValue = "'5000'" },
                        new { Id = 10, Key = "StartupModelLoadingMaxParallelism", ObjectValue = "'2'" },
                        new { Id = 11, Key = "AllowExternalDatasources", ObjectValue = "'true'" },
                        new { Id = 12, Key = "ServiceProviderLocation", ObjectValue = "''" },
                        new { Id = 13, Key = "SAMLMetadataUrl", ObjectValue = "''" },
                        new { Id = 14, Key = "SAMLUserIdAttribute", ObjectValue = "''" },
                        new { Id = 15, Key = "SAMLEncryptionCertificate", ObjectValue = "''" },
                        new { Id = 16, Key = "SAMLSigningCertificate", ObjectValue = "''" },
                        new { Id = 17, Key = "DefaultUiLanguage", ObjectValue = "''" },
                        new { Id = 18, Key = "NumberOfParallelModelReaders", ObjectValue = "'4'" },
                        new { Id = 19, Key = "AllowNonTemporaryETLTargetTable", ObjectValue = "'false'" },
                        new { Id = 20, Key = "AuthenticationMethod", ObjectValue = "'1'" },
                        new { Id = 21, Key = "LDAPConnectionString", ObjectValue = "''" },
                        new { Id = 22, Key = "LDAPUserFilter", ObjectValue = "''" },
                        new { Id = 23, Key = "LDAPUserSearchBase", ObjectValue = "''" },
                        new { Id = 24, Key = "LDAPUserIdAttributeName", ObjectValue = "''" },
                        new { Id = 25, Key = "LDAPServerUserName", ObjectValue = "''" },
                        new { Id = 26, Key = "LDAPServerPassword", ObjectValue = "''" },
                        new { Id = 27, Key = "SmtpServer", ObjectValue = "''" },
                        new { Id = 28, Key = "SmtpPort", ObjectValue = "'25'" },
                        new { Id = 29, Key = "SmtpAuthenticationUsername", ObjectValue = "''" },
                        new { Id = 30, Key = "SmtpAuthenticationPassword", ObjectValue = "''" },
                        new { Id = 31, Key = "SmtpEnableSSL", ObjectValue = "'false'" },
                        new { Id = 32, Key = "SmtpFromAddress", ObjectValue = "''" },
                        new { Id = 33, Key = "RedshiftConnectionString", ObjectValue = "''" },
                        new { Id = 34, Key = "SqlServerConnectionString", ObjectValue = "''" },
                        new { Id = 35, Key = "SnowflakeConnectionString", ObjectValue = "''" },
                        new { Id = 36, Key = "QueryTimeout", ObjectValue = "'300'" },
                        new { Id = 37, Key = "DefaultDataSource", ObjectValue = "'Snowflake'" },
                        new { Id = 38, Key = "OpenAIAPIKey", ObjectValue = "''" },
                        new { Id = 39, Key = "OpenAIDefaultModelName", ObjectValue = "''" },
                        new { Id = 40, Key = "CacheOnlyPrimaryKeysForFilters", ObjectValue = "'0'" },
                        new { Id = 41, Key = "DatabaseVersion", ObjectValue = "'106'" },
                        new { Id = 42, Key = "InitializationScriptDatabaseVersion", ObjectValue = "'106'" },
                        new { Id = 43, Key = "MinimumDatabaseVersion", ObjectValue = "'106'" },
                        new { Id = 44, Key = "DefaultColorPalette", ObjectValue = "''" },
                        new { Id = 45, Key = "ExternalOAuthServerConfiguration", ObjectValue = "''" },
                        new { Id = 46, Key = "BuiltInOAuthServerConfiguration", ObjectValue = "''" },
                        new { Id = 47, Key = "McpServerConfiguration", ObjectValue = "''" },
                        new { Id = 48, Key = "AIAgentDefaultModelName", ObjectValue = "''" },
                        new { Id = 49, Key = "ContentTranslations", ObjectValue = "''" });
                });

            // UI element table. Each row may belong to a project, records who created it and who
            // last changed it, and keeps its properties as one string in UIE_PROPERTIES.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // Bigint identity key. Ids for this and the other content tables are long,
                    // while the user and role tables use int keys.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    // Nullable user id for the creator. The foreign key to PA_USER is declared in
                    // the relationship block for this entity further down, not here.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("int")
                        .HasColumnName("UIE_CREATED_BY");

                    // The datetime type has no time zone and is accurate to about 3 milliseconds,
                    // which applies to every datetime column in this model.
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

                    // Capped at 440 characters so it can join ProjectId in the unique name index
                    // below; the nvarchar(max) columns cannot be index keys.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("UIE_NAME");

                    // Null means the element has no project. Such rows fall outside the filtered
                    // unique name index, so any number of them may share a name.
                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // The property is named PropertiesString but maps to UIE_PROPERTIES. The C#
                    // name and the column name differ, and queries in code use the property name.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("UIE_PROPERTIES");

                    b.Property<int?>("Type")
                        .HasColumnType("int")
                        .HasColumnName("UIE_TYPE");

                    b.HasKey("Id");

                    // One index per foreign key column. Joins on the creator avoid a table scan,
                    // and so does the check SQL Server makes for referencing rows when a user is
                    // deleted.
                    b.HasIndex(new[] { "CreatedBy" }, "PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_UI_ELEMENT_PROJECT_ID");

                    // Type is indexed on its own, so listing elements of one type does not scan
                    // the table.
                    b.HasIndex(new[] { "Type" }, "PA_UI_ELEMENT_TYPE");

                    // Unique only among rows where both project and name are set. Two dashboards
                    // named "Overview" in project 5 are rejected, but the same name in projects 5
                    // and 6 is allowed. Under the case-insensitive collation, "overview" in
                    // project 5 also conflicts.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[UIE_PROJECT_ID] IS NOT NULL AND [UIE_NAME] IS NOT NULL");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // Filter entity stored in the PA_VIEW table. Its rules live as text in
            // VIE_CONFIGURATION under the property name RulesJson, and each filter may hang off a
            // model.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    b.Property<int?>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("VIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("VIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_DESCRIPTION");

                    // Nullable int flags. The model gives no meaning to individual values.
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

                    // Name is nvarchar(max), which SQL Server cannot use as an index key. Unlike
                    // the other named entities, this table has no unique name index.
                    b.Property<string>("Name")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("int")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // The property is named RulesJson but the column is VIE_CONFIGURATION. Raw SQL
                    // against the table must use the column name.
                    b.Property<string>("RulesJson")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_VIEW_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_VIEW_LAST_MODIFIED_BY");

                    // Backs the lookup of all filters for a model, which is the join behind the
                    // model's Filters collection.
                    b.HasIndex(new[] { "ModelId" }, "PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // Integration table records. Each belongs to exactly one project and tracks its
            // configuration, import history, change-commit state, log and row and column counts.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    // Free-form configuration text in nvarchar(max). The model places no length
                    // limit or structure on it.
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

                    // These two columns record the last change commit: its time, and a token of at
                    // most 40 characters.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("datetime")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // Capped at 40 characters. A longer token fails on insert or update rather
                    // than being cut short.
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

                    // Size limits and the current row count are nullable bigints, so null and zero
                    // stay distinguishable.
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

                    // Non-nullable, unlike ProjectId on the other content tables. Every
                    // integration table row must point at a project.
                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex(new[] { "LastImportById" }, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_INTEGRATION_TABLE_PROJECT_ID");

                    // ProjectId can never be null, so the filter only needs to exclude rows
                    // without a name. Two tables named "Orders" in the same project conflict;
                    // unnamed rows never do.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // Key-value store. Entries may be scoped to a project and tagged with an int type, and
            // the value is nvarchar(max) text.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    // The key is limited to 440 characters, but no index covers it and nothing
                    // makes it unique. The same key may appear many times, even within one
                    // project.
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

                    // The only index on this table. Queries by project seek on it; queries by key
                    // alone scan the table.
                    b.HasIndex(new[] { "ProjectId" }, "PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

            // Model entity. It holds a project link, configuration text, creation, import,
            // modification and archive audit columns, cached counts of cases, events and attribute
            // types, and a flags column that the unique name index also reads.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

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

                    // Non-nullable with a database default of 0. Because 0 is also the CLR default
                    // for int, EF omits the column when the property is left at 0, and the
                    // database then fills in 0 itself.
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

                    // Cached counts stored as nullable bigints. Their column names do not always
                    // match the property names: NEventTypes maps to MOD_NUM_ACTIVITIES, and
                    // NCaseAttributes maps to MOD_NUM_CASE_ATTRIBUTE_TYPES.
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

                    // Limited to 440 characters so it fits the composite unique index with
                    // ProjectId.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("MOD_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatorId" }, "PA_MODEL_CREATED_BY");

                    b.HasIndex(new[] { "LastModifierId" }, "PA_MODEL_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_MODEL_PROJECT_ID");

                    // Rows with MOD_FLAGS exactly 1 are left out of uniqueness. In project 5, two
                    // models named "Sales" with flags 0 and 0 conflict; with flags 1 and 0 they do
                    // not. The filter compares the whole value, so a row with flags 3 still takes
                    // part.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Named attributes attached to a model. Name, content, type and both audit user ids
            // are all required, and the rows belong to their model through a cascading key.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    // IsRequired together with the non-nullable CLR type makes MA_CONTENT NOT
                    // NULL, so an insert without content fails.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("MA_CONTENT");

                    // Non-nullable user ids, unlike the optional audit columns on most other
                    // tables. Each attribute must name an existing creator and last modifier.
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

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Composite index led by Type. It serves lookups of one type of attribute
                    // within a model.
                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Names are unique per type and model. "Owner" can exist once as type 1 and
                    // once as type 2 on model 9, but not twice as type 1, and case differences do
                    // not count.
                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    // The other two indexes begin with Type, so they cannot seek on ModelId alone.
                    // This index covers queries by model only, and the cascade delete when a model
                    // is removed.
                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // Operation status rows. Each records a named operation's timing, last polling time,
            // message, parameters and request id, with optional links to a user, session, model
            // and view.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    b.Property<string>("AdditionalData")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_ADDITIONAL_DATA");

                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("OPE_FLAGS");

                    // Separate from start and end time. Only StartTime is indexed, so queries on
                    // polling or end time scan the table.
                    b.Property<DateTime?>("LastPollingTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_LAST_POLLING_TIME");

                    b.Property<string>("Message")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_MESSAGE");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_MODEL_ID");

                    // Mapped to ntext rather than nvarchar(max). An ntext column cannot be an
                    // index key or be compared with the = operator directly in SQL.
                    b.Property<string>("Name")
                        .HasColumnType("ntext")
                        .HasColumnName("OPE_NAME");

                    b.Property<string>("Parameters")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_PARAMETERS");

                    b.Property<string>("RequestId")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("OPE_REQUEST_ID");

                    // Holds a session GUID, but no relationship to PA_SESSION is declared for it.
                    // The database does not check it; the PA_OPERATION_STATUS_SESSION_ID index
                    // only speeds lookups by session.
                    b.Property<Guid?>("SessionId")
                        .HasColumnType("uniqueidentifier")
                        .HasColumnName("OPE_SESSION_ID");

                    b.Property<DateTime?>("StartTime")
                        .HasColumnType("datetime")
                        .HasColumnName("OPE_START_TIME");

                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("OPE_USER_ID");

                    // ModelId and ViewId are plain values too: the relationship block for this
                    // entity declares only the user link.
                    b.Property<long?>("ViewId")
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_VIEW_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "SessionId" }, "PA_OPERATION_STATUS_SESSION_ID");

                    b.HasIndex(new[] { "StartTime" }, "PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex(new[] { "UserId" }, "PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Project rows form a tree through ParentId. They carry configuration text, creation,
            // modification and deletion audit columns, and flags.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    // The property is named ConfigurationJson but the column is PRO_CONFIGURATION.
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

                    // A null ParentId places the project at the top of the tree. The
                    // self-referencing relationship further down maps children through the
                    // ChildProjects collection.
                    b.Property<long?>("ParentId")
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_PARENT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedBy" }, "PA_PROJECT_CREATED_BY");

                    b.HasIndex(new[] { "DeletedBy" }, "PA_PROJECT_DELETED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_PROJECT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ParentId" }, "PA_PROJECT_PARENT_ID");

                    b.ToTable("PA_PROJECT", (string)null);
                });

            // Role definitions, with a name and nullable int flags; the roles' permissions live in
            // PA_ROLE_PERMISSION.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("ROL_FLAGS");

                    // Role names are capped at 255 characters, and the model puts no unique index
                    // on them.
                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE", (string)null);

                    // Six built-in roles with explicit ids. They are listed out of numeric order,
                    // which has no effect because each row names its id. Later seed rows refer to
                    // roles by these ids.
                    b.HasData(
                        new { Id = 1, Flags = 3, Name = "Administrator" },
                        new { Id = 2, Flags = 1, Name = "ModelCreator" },
                        new { Id = 4, Flags = 2, Name = "Designer" },
                        new { Id = 5, Flags = 2, Name = "Analyzer" },
                        new { Id = 6, Flags = 2, Name = "Viewer" },
                        new { Id = 3, Flags = 1, Name = "RunScripts" });
                });

            // Grants a permission number to a role, one row per pair. Permission is a plain int
            // with no table behind it in this model, and no constraint stops the same pair
            // appearing twice.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("ROP_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<int>("Permission")
                        .HasColumnType("int")
                        .HasColumnName("ROP_PERMISSION_ID");

                    b.Property<int>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("ROP_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "RoleId" }, "PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // Role 1 receives permissions 1–7, 9–14, 16 and 17 in rows 1–15. Role 2
                    // receives 4; role 4 receives 1, 2, 4, 6 and 17; role 5 receives 1, 6 and 17;
                    // role 6 receives 1. Only role 3 receives 15, and no row grants 8. The seeded
                    // user 1 holds roles 1 and 3, so it ends up with every seeded number except 8.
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
                        new { Id = 25, Permission = 1, RoleId = 6 },
                        new { Id = 26, Permission = 15, RoleId = 3 });
                });

            // Scripts stored with their text, language number, configuration, project and audit
            // columns.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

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

                    // The property is named Name but the column is SCR_TITLE, and the unique
                    // filter below refers to SCR_TITLE.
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

                    // UserId is indexed by PA_SCRIPT_USER, but the relationship block declares no
                    // foreign key for it. The database does not check it against PA_USER.
                    b.Property<int?>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_SCRIPT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_SCRIPT_PROJECT");

                    // Titles are unique per project when both are present. Scripts without a
                    // project or title are exempt, so any number of them can share a title.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[SCR_PROJECT_ID] IS NOT NULL AND [SCR_TITLE] IS NOT NULL");

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Script run log. Each row has start and end times, a result, a log text, additional
            // data and a type, and links to a script, an operation and a user.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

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

                    // OperationId and ScriptId are indexed but carry no declared foreign key. Only
                    // UserId is constrained, in the relationship block further down.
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

                    b.HasIndex(new[] { "EndTime" }, "PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex(new[] { "OperationId" }, "PA_SCRIPT_LOG_OPERATION_ID");

                    // Id is descending inside ScriptId and Type, so the newest entries come first.
                    // For script 7 and type 2 with log ids 10, 11 and 12, the index holds them as
                    // 12, 11, 10. A "latest first" read can then stop after the first rows.
                    b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(false, false, true);

                    b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE");

                    // Same name and column as the index declared just above, so this configures
                    // that one index rather than a second one. The index now also carries the
                    // listed columns as included columns, which lets a query by type read them
                    // without visiting the table.
                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Login sessions. Each row has a server-generated GUID, the user and logon name,
            // client and server version, IP address, and creation, last-access and finish times.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SES_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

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

                    // The database fills the GUID with NEWID(). Because Guid.Empty is the CLR
                    // default, EF omits the column when the property is left empty and reads back
                    // the generated value.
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

                    b.HasIndex(new[] { "FinishedDate" }, "PA_SESSION_FINISHED_DATE");

                    // Not unique. Lookups by session GUID seek on it, but the database would
                    // accept two rows with the same GUID.
                    b.HasIndex(new[] { "SessionId" }, "PA_SESSION_SESSION_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // User accounts. Each user records who created and last changed it, with both required
            // and pointing back into this same table, along with logon name, password hash, login
            // tracking and a blocked date.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("USR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("datetime")
                        .HasColumnName("USR_BLOCKED_DATE");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("USR_CREATED_BY");

                    // The database supplies GETDATE() when EF omits the value, which happens when
                    // the property still holds DateTime's default. GETDATE() returns the server's
                    // local time, not UTC.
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

                    // Nullable attempt counter. The model sets no default, so a new user's count
                    // starts as null rather than 0.
                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("int")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The hash is stored as text of up to 255 characters; the model does no
                    // hashing of its own.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_USER_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_USER_LAST_MODIFIED_BY");

                    // One logon name per user, compared case-insensitively under the database
                    // collation, so "admin" and "Admin" conflict. Rows with a null logon name are
                    // exempt.
                    b.HasIndex(new[] { "LogOnName" }, "PA_USER_UNIQUE_LOGON_NAME")
                        .IsUnique()
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER", (string)null);

                    // The built-in administrator has id 1 and is its own creator and last
                    // modifier. This is what lets the row satisfy both required self-referencing
                    // keys on an empty table. The hash value is stored exactly as given.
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

            // Per-user attributes keyed by string. They can be scoped to a dashboard, model or
            // project, and the user link is required.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UAT_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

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

                    // UAT_VALUE and UAT_VALUE_STRING have no HasColumnName call, so each column
                    // takes its name from the property name.
                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

                    // Required text with a database default of "3". If the property is left null
                    // on insert, EF omits the column and the database supplies "3".
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("nvarchar(max)")
                        .HasDefaultValue("3")
                        .HasColumnName("UAT_VALUE2");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DashboardId" }, "PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    // Key lookups seek on this index, but it is not unique. One user can hold
                    // several rows with the same key.
                    b.HasIndex(new[] { "Key" }, "PA_USER_ATTRIBUTE_KEY");

                    b.HasIndex(new[] { "ModelId" }, "PA_USER_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ATTRIBUTE_PROJECT_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE", (string)null);
                });

            // Group membership between users. GroupId and MemberId both point at PA_USER, so a
            // group is itself a user row.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("USG_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"), 1L, 1);

                    b.Property<int?>("GroupId")
                        .HasColumnType("int")
                        .HasColumnName("USG_GROUP_ID");

                    b.Property<int?>("MemberId")
                        .HasColumnType("int")
                        .HasColumnName("USG_MEMBER_ID");

                    // RoleId is a plain nullable int. The relationship block for this entity
                    // declares links only for group and member.
                    b.Property<int?>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("USG_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "GroupId" }, "PA_USER_GROUP_GROUP_ID");

                    b.HasIndex(new[] { "MemberId" }, "PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserRole", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("URO_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"), 1L, 1);

                    // Null ProjectId gives a role assignment with no project attached; the seeded
                    // assignments below all have one.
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

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ROLE_PROJECT_ID");

                    b.HasIndex(new[] { "RoleId" }, "PA_USER_ROLE_ROLE_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // Gives the seeded administrator, user 1, roles 1 and 3, both with no project.
                    b.HasData(
                        new { Id = 1, RoleId = 1, UserId = 1 },
                        new { Id = 2, RoleId = 3, UserId = 1 });
                });

            // Second configuration pass, for relationships. Calling Entity again for a type
            // already configured adds to the same entity. All tables and keys are declared above
            // before any relationship refers to them.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // No OnDelete is given for this optional link, so EF's default ClientSetNull
                    // applies. The database constraint takes no action on delete, and EF nulls the
                    // key only on dependents it is tracking. Deleting a user still referenced here
                    // therefore fails in SQL.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // Inverse of the Dashboards collection on the project. A project still holding
                    // dashboards cannot be deleted until they are moved or removed.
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

                    // The model's Filters collection is the other side of this link. Like the user
                    // links here, it uses the default ClientSetNull delete behavior.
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
                    // tables is refused by the database, and EF does not remove or null those
                    // rows.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_INTEGRATION_TABLE_PROJECT")
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastImportByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    // Optional project scope for key-value entries, with the default delete
                    // behavior.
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

                    // Models belong to a project through the project's Models collection. Deleting
                    // that project is refused while models still point at it.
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
                    // Both audit links are required and use NoAction. A user referenced by any
                    // model attribute cannot be deleted.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID")
                        .IsRequired();

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID")
                        .IsRequired();

                    // Cascade: deleting a model deletes its attributes in the database, and the
                    // PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY index lets that delete find them without a
                    // scan.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", "Model")
                        .WithMany()
                        .HasForeignKey("ModelId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_MODEL")
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Model");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    // The only relationship declared for operation status rows. Session, model and
                    // view ids stay unconstrained.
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

                    // Self-reference with the default delete behavior. A parent project cannot be
                    // deleted while children still point at it.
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
                    // Required and NoAction. Deleting a role that still has permission rows is
                    // refused by the database.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", "Role")
                        .WithMany("RolePermissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_PA_ROLE_PERMISSION_ROLE")
                        .IsRequired();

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

                    // Scripts link to their project without an inverse collection; the project
                    // side has no navigation for them.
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
                    // Only the user link is declared for log rows.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Fills the user's Sessions collection. Deleting a user with sessions is
                    // refused unless EF nulls the tracked session rows first.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // The user's creator and last modifier are required and use NoAction. Any user
                    // who created or changed another user cannot be deleted while those rows point
                    // at them.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_CREATED_BY")
                        .IsRequired();

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY")
                        .IsRequired();

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Cascade: deleting a dashboard removes the user attributes scoped to it. The
                    // model and project links use the default, so they block deletion instead.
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

                    // Required and NoAction. A user who still has attributes cannot be deleted
                    // until those rows are gone.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Attributes")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_USER_ATTRIBUTE_USER")
                        .IsRequired();

                    b.Navigation("Dashboard");

                    b.Navigation("Model");

                    b.Navigation("Project");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserGroup", b =>
                {
                    // Two links into PA_USER. Group fills the user's Members collection and Member
                    // fills Groups, so one user row can act as both a group and a member.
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
                    // Role assignments reach project, role and user, each filling that principal's
                    // UserRoles collection, all with the default delete behavior.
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

            // Principal-side collection navigations, the inverse ends of the WithMany calls above;
            // they add no columns or constraints.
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

            // The user's collections: attributes, group memberships seen from both sides, sessions
            // and role assignments, matching the WithMany names used in the relationship blocks.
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
