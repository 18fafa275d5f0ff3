/*
 * Moves the PostgreSQL schema one step. Up adds unique per-project name indexes to the UI element,
 * script and model tables, and makes the model flags column a required integer with default 0.
 * Down removes the indexes and makes the column nullable again with no default. EF Core calls Up
 * when a database migrates past this step and Down when it is rolled back below it, so each
 * operation in one is reversed in the other. BuildTargetModel runs no SQL: it describes every
 * entity, column, index, relationship and seed row as they stand after Up, including the same
 * model index filter text.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <summary>
    /// Binds this step to the PaContextPostgres context, so only that context's migration history
    /// picks it up. EF Core sorts migrations by the id string in the Migration attribute, so that
    /// id decides whether this step runs before or after the others of the same context.
    /// </summary>
    [DbContext(typeof(PaContextPostgres))]
    [Migration("20250525120232_D-09480")]
    public class D09480 : Migration
    {
        /// <summary>
        /// Runs four schema operations in a fixed order. Creating a unique index fails if the table
        /// already holds rows that would collide under it, so a database with duplicate names
        /// inside one project stops here until those rows are renamed or removed. In PostgreSQL a
        /// unique index treats NULLs as distinct, so rows whose project id or name is NULL never
        /// conflict with one another under the two unfiltered indexes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The table PA_UI_ELEMENT holds the DbDashboard entity, as BuildTargetModel shows.
            // Example: two elements named Sales in project 7 violate the index, Sales in project 7
            // and Sales in project 8 do not, and any number of rows with a NULL UIE_PROJECT_ID may
            // share a name because NULL never equals NULL here.
            migrationBuilder.CreateIndex(
                name: "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT",
                table: "PA_UI_ELEMENT",
                columns: new[] { "UIE_PROJECT_ID", "UIE_NAME" },
                unique: true);

            // The script entity keeps its name in the SCR_TITLE column, so uniqueness is per
            // project and title. Unlike the model index further down there is no filter, so
            // scripts take part whatever their flags value is.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT",
                table: "PA_SCRIPT",
                columns: new[] { "SCR_PROJECT_ID", "SCR_TITLE" },
                unique: true);

            // After this change every insert that omits MOD_FLAGS gets 0 from the database
            // default. The change comes before the model index because that index's filter
            // compares MOD_FLAGS. With NULL allowed, a NULL flag would make the comparison with 1
            // yield NULL, and the row would silently fall outside the index. Once the column is
            // NOT NULL, every row clearly passes or fails the filter.
            migrationBuilder.AlterColumn<int>(
                name: "MOD_FLAGS",
                table: "PA_MODEL",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // A partial unique index checks only rows that have a project, have a name, and have a
            // flags value other than exactly 1. Example: two models named Orders in project 3 with
            // flags 0 and 1 can coexist, because the second row is outside the index. Changing the
            // second row's flags to 0 makes that update fail. Flags 3 still counts, because the
            // filter compares the whole integer and does not test a bit.
            migrationBuilder.CreateIndex(
                name: "PA_MODEL_UNIQUE_NAME_IN_PROJECT",
                table: "PA_MODEL",
                columns: new[] { "MOD_PROJECT_ID", "MOD_NAME" },
                unique: true,
                filter: "\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");
        }

        /// <summary>
        /// Reverses Up. The three indexes are dropped first, in the same order Up created them, and
        /// the flags column is relaxed last, the opposite of Up, where the column change came
        /// before the filtered index. Values already stored in MOD_FLAGS, zeros included, stay as
        /// they are after rollback.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this index and the script one below removes the per-project name rule, so
            // duplicate names can be inserted again after rollback.
            migrationBuilder.DropIndex(
                name: "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT",
                table: "PA_UI_ELEMENT");

            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT",
                table: "PA_SCRIPT");

            // The filtered model index goes before the column change, so nothing that reads
            // MOD_FLAGS in its predicate is left in place while the column definition is
            // rewritten.
            migrationBuilder.DropIndex(
                name: "PA_MODEL_UNIQUE_NAME_IN_PROJECT",
                table: "PA_MODEL");

            // oldDefaultValue 0 records what is being undone. The new definition has no default
            // and allows NULL, so PostgreSQL drops the column default, and rows inserted later
            // without a flags value store NULL instead of 0.
            migrationBuilder.AlterColumn<int>(
                name: "MOD_FLAGS",
                table: "PA_MODEL",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 0);
        }

        /// <summary>
        /// Describes the complete model once Up has run, one entity at a time, and issues no SQL.
        /// Entities are named by string rather than by CLR type, so this description does not
        /// change when the entity classes change. The first group of blocks maps columns, keys,
        /// indexes and seed rows. The second group adds foreign keys and reference navigations. The
        /// last group only declares the collection navigations those relationships point to.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Obsolete-member warnings 612 and 618 are turned off around all builder calls and
            // restored at the end of the method. MaxIdentifierLength 63 matches PostgreSQL's limit
            // on identifier length. Every index and foreign key constraint below has an explicit
            // name, and each stays under that limit.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.14")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets identity-by-default as the key strategy for the whole model. PostgreSQL
            // generates a key when an insert leaves it out, but still accepts an explicit value.
            // That is what lets the HasData rows below carry fixed ids such as Id = 1.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // A table of named settings, one row per key. Each value is kept as text, whatever the
            // setting's meaning.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("CFG_ID");

                    // Repeats the identity-by-default choice for this one key column. The same
                    // call recurs for every entity, so each generated key column stays an identity
                    // column.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Keys are capped at 440 characters. The index PA_CONFIGURATION_KEY defined
                    // below is not unique, so the database does not prevent the same key from
                    // being stored twice.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // Numbers and booleans share this text column. The seeds below store "600",
                    // "true" and "0" as strings, so a numeric setting reaches any reader as text.
                    b.Property<string>("StringValue")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    b.HasKey("Id");

                    b.HasIndex("Key")
                        .HasDatabaseName("PA_CONFIGURATION_KEY");

                    // The null second argument picks the overload that takes a schema name.
                    // Passing null leaves the schema unset, so the table lands in the connection's
                    // default schema. The same pattern appears on every ToTable call below.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Forty-three seed rows with consecutive ids 1 to 43. HasData rows are matched
                    // by Id: a later model that changes a value here produces an update of that
                    // id, and one that removes a row produces a delete. Reusing an id for a
                    // different key therefore rewrites the existing row rather than adding a new
                    // one. The three version keys at ids 41, 42 and 43 all hold the same value.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Key = "DatabaseBulkCopyTimeout",
                            StringValue = "600"
                        },
                        new
                        {
                            Id = 2,
                            Key = "DatabaseBulkCopyBatchSize",
                            StringValue = "5000"
                        },
                        new
                        {
                            Id = 3,
                            Key = "DatabaseAvailabilityMode",
                            StringValue = "0"
                        },
                        new
                        {
                            Id = 4,
                            Key = "SessionIdleTimeout",
                            StringValue = "3600"
                        },
                        new
                        {
                            Id = 5,
                            Key = "SessionMaximumDuration",
                            StringValue = "86400"
                        },
                        new
                        {
                            Id = 6,
                            Key = "DeleteModelsInRecycleBinOnStartup",
                            StringValue = "0"
                        },
                        new
                        {
                            Id = 7,
                            Key = "SandboxDatabaseConnectionString",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 8,
                            Key = "SandboxDatabaseBulkCopyTimeout",
                            StringValue = "600"
                        },
                        new
                        {
                            Id = 9,
                            Key = "SandboxDatabaseBulkCopyBatchSize",
                            StringValue = "5000"
                        },
                        new
                        {
                            Id = 10,
                            Key = "StartupModelLoadingMaxParallelism",
                            StringValue = "2"
                        },
                        new
                        {
                            Id = 11,
                            Key = "AllowExternalDatasources",
                            StringValue = "true"
                        },
                        new
                        {
                            Id = 12,
                            Key = "ServiceProviderLocation",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 13,
                            Key = "SAMLMetadataUrl",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 14,
                            Key = "SAMLUserIdAttribute",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 15,
                            Key = "SAMLEncryptionCertificate",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 16,
                            Key = "SAMLSigningCertificate",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 17,
                            Key = "DefaultUiLanguage",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 18,
                            Key = "NumberOfParallelModelReaders",
                            StringValue = "4"
                        },
                        new
                        {
                            Id = 19,
                            Key = "AllowNonTemporaryETLTargetTable",
                            StringValue = "false"
                        },
                        new
                        {
                            Id = 20,
                            Key = "AuthenticationMethod",
                            StringValue = "1"
                        },
                        new
                        {
                            Id = 21,
                            Key = "LDAPConnectionString",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 22,
                            Key = "LDAPUserFilter",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 23,
                            Key = "LDAPUserSearchBase",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 24,
                            Key = "LDAPUserIdAttributeName",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 25,
                            Key = "LDAPServerUserName",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 26,
                            Key = "LDAPServerPassword",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 27,
                            Key = "SmtpServer",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 28,
                            Key = "SmtpPort",
                            StringValue = "25"
                        },
                        new
                        {
                            Id = 29,
                            Key = "SmtpAuthenticationUsername",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 30,
                            Key = "SmtpAuthenticationPassword",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 31,
                            Key = "SmtpEnableSSL",
                            StringValue = "false"
                        },
                        new
                        {
                            Id = 32,
                            Key = "SmtpFromAddress",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 33,
                            Key = "RedshiftConnectionString",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 34,
                            Key = "SqlServerConnectionString",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 35,
                            Key = "SnowflakeConnectionString",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 36,
                            Key = "QueryTimeout",
                            StringValue = "300"
                        },
                        new
                        {
                            Id = 37,
                            Key = "DefaultDataSource",
                            StringValue = "Snowflake"
                        },
                        new
                        {
                            Id = 38,
                            Key = "OpenAIAPIKey",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 39,
                            Key = "OpenAIDefaultModelName",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 40,
                            Key = "CacheOnlyPrimaryKeysForFilters",
                            StringValue = "0"
                        },
                        new
                        {
                            Id = 41,
                            Key = "DatabaseVersion",
                            StringValue = "106"
                        },
                        new
                        {
                            Id = 42,
                            Key = "InitializationScriptDatabaseVersion",
                            StringValue = "106"
                        },
                        new
                        {
                            Id = 43,
                            Key = "MinimumDatabaseVersion",
                            StringValue = "106"
                        });
                });

            // The DbDashboard entity is stored in PA_UI_ELEMENT with the UIE_ column prefix. The
            // property names differ from the column names, for example PropertiesString maps to
            // UIE_PROPERTIES.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // UI element keys are bigint, while user keys are integer (see DbUser). That
                    // is why CreatedBy and LastModifiedBy below are integer columns even though
                    // this entity's own key is wider.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // A timestamp without time zone stores the wall-clock value exactly as
                    // written. PostgreSQL applies no zone conversion on read or write, so the
                    // writer decides which clock the value means.
                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("UIE_DESCRIPTION");

                    b.Property<string>("Identifier")
                        .HasColumnType("text")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    // The 440-character cap on names also bounds the key width of the unique
                    // per-project name index.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    // ProjectId is nullable. Under the unique index declared below, rows without a
                    // project never collide with each other on name.
                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    // Type is a nullable integer with its own index, PA_UI_ELEMENT_TYPE, so
                    // filtering elements by type alone can use an index.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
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

                    // This is the same index that Up creates, with project first and name second.
                    // The column order and the uniqueness flag here must match the CreateIndex
                    // call for the described model to fit the real table.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // The DbFilter entity lives in the PA_VIEW table with the VIE_ prefix. Its RulesJson
            // property maps to VIE_CONFIGURATION, so a search by column name has to go through
            // this mapping.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<int?>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("VIE_DESCRIPTION");

                    // Flags is a nullable integer. No index or filter in this model reads it.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    // Unlike most names in this model, the filter name is unbounded text and has
                    // no unique index, so two filters of one model may share a name.
                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    // The two user-reference indexes on this table match the foreign keys added in
                    // the relationship section, so lookups by creator or last modifier can use an
                    // index.
                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_VIEW_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_VIEW_LAST_MODIFIED_BY");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // Integration tables belong to a project through a required key and carry their own
            // import bookkeeping: row and column counts, limits, a log, and the last change commit
            // token and date.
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

                    // This is the only timestamp with time zone in this model. PostgreSQL stores
                    // it as an absolute instant and renders it in the session's zone, unlike the
                    // wall-clock timestamps used everywhere else.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // The commit token is capped at 40 characters, so a longer value makes the
                    // insert or update fail.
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

                    // The limits and NumRows are nullable bigint, so each can stay unset.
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

                    // Unlike ProjectId on most other entities, this key is a non-nullable long.
                    // Every integration table therefore has a project, and the relationship below
                    // is marked required.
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

                    // Because ProjectId can never be NULL here, only rows with a NULL name escape
                    // this unique check. Two tables called Orders in project 2 conflict, while two
                    // unnamed tables in project 2 do not.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // A key-value table scoped by an optional project. Only ProjectId is indexed: lookups
            // by Key alone get no index, and nothing stops the same key from repeating within a
            // project.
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

                    // Type is a nullable integer stored as given, with no index or check on its
                    // value in this model.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("KVS_TYPE");

                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("KVS_VALUE");

                    b.HasKey("Id");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

            // The DbModel entity, stored in PA_MODEL. Its count properties use short CLR names but
            // longer column names, for example NEventTypes maps to MOD_NUM_ACTIVITIES and
            // NCaseAttributes maps to MOD_NUM_CASE_ATTRIBUTE_TYPES.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // The archive user and date sit beside the creation, modification and import
                    // user and date pairs further down. Each is nullable.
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

                    // MOD_FLAGS is the column that Up alters and that the unique name index filter
                    // compares with 1.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_FLAGS");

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

                    // The five count columns are nullable bigint, so a model whose counts are not
                    // yet known can keep them NULL rather than 0.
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
                        .HasColumnType("character varying(440)")
                        .HasColumnName("MOD_NAME");

                    // ProjectId is nullable. The filter on the unique index below spells out "IS
                    // NOT NULL" for project and name, so rows missing either are excluded
                    // explicitly.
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

                    // Repeats Up's filtered index with identical filter text. Worked case: project
                    // 5 may hold an Orders model with flags 1 and another Orders model with flags
                    // 0, but not two with flags 0, or one with flags 0 and one with flags 2.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Named attributes owned by a model. Unlike most entities here, the content, name,
            // author, editor and both dates are required, so every row must supply them.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // IsRequired makes MA_CONTENT NOT NULL. An insert without content fails in the
                    // database, and an empty string still counts as present.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("MA_CONTENT");

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_CREATED_BY");

                    // CreatedDate and LastModifiedDate are non-nullable DateTime. If a caller
                    // leaves one unset, the CLR default value is written rather than NULL.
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

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Type comes first in this index, so it serves lookups by type together with
                    // model. Lookups by model alone rely on PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY,
                    // declared just below.
                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Within one model, two attributes may share a name only if their types
                    // differ. Example: type 1 Region and type 2 Region in model 9 coexist, but a
                    // second type 1 Region in model 9 is rejected.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // Records operations along with their timing, polling time, parameters, message and
            // owning user and session. Only UserId gets a foreign key in the relationship section.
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

                    // SessionId is a uuid column that can be NULL. It is indexed as
                    // PA_OPERATION_STATUS_SESSION_ID, so operations can be looked up per session.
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

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_OPERATION_STATUS_SESSION_ID");

                    // The index on StartTime supports range queries by start time.
                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Projects form a tree through ParentId. Deletion is recorded in DeletedBy and
            // DeletedDate rather than implied by the row's absence.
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

                    // ParentId refers to another PA_PROJECT row, and a NULL value marks a
                    // top-level project. The relationship block below pairs it with the
                    // ChildProjects collection.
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

            // Roles with integer keys and a name capped at 255 characters. The name has no unique
            // index.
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

                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE", (string)null);

                    // Five roles are seeded with fixed ids 1, 2, 4, 5 and 6. The permission and
                    // user role seeds refer to these ids by number, so changing one here requires
                    // changing them too. The Flags values are stored as given.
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

            // Each row pairs a role with one permission number. There is no unique index on the
            // pair, so the database would accept the same permission twice for one role.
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

                    b.HasIndex("RoleId")
                        .HasDatabaseName("PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // Twenty-five seed rows. Role 1 receives fifteen permissions: 1 to 7, 9 to 14,
                    // 16 and 17. Role 2 receives only 4. Role 4 receives 1, 2, 4, 6 and 17. Role 5
                    // receives 1, 6 and 17, and role 6 receives only 1. Every RoleId used here is
                    // one of the seeded role ids.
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

            // Scripts owned by an optional project. The Name property maps to SCR_TITLE, which is
            // the column used by the unique index added in Up.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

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

                    // Language is a nullable integer. Nothing in this model constrains its values.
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

                    // UserId is a separate column from CreatedById. It has its own index,
                    // PA_SCRIPT_USER, but no relationship is declared for it in the relationship
                    // section.
                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex("CreatedById")
                        .HasDatabaseName("PA_SCRIPT_CREATED_BY");

                    b.HasIndex("LastModifiedById")
                        .HasDatabaseName("PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_SCRIPT_PROJECT");

                    // This matches the unique index from Up: project and title, no filter, with
                    // NULL project ids or titles never colliding.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Per-run log rows for scripts. They carry start and end times, the log text, the
            // result, a type and the related operation and user.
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

                    // The index on EndTime supports queries that find runs by when they finished.
                    b.HasIndex("EndTime")
                        .HasDatabaseName("PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex("OperationId")
                        .HasDatabaseName("PA_SCRIPT_LOG_OPERATION_ID");

                    b.HasIndex("ScriptId", "Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    // A second HasIndex call with the same two properties reaches the same index
                    // rather than making a new one. It adds OperationId as an included column, so
                    // PostgreSQL can answer a lookup by script and type that also needs the
                    // operation id from the index alone.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("ScriptId", "Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE"), new[] { "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Parameters belong to a script through a required ScriptId. There is no unique index
            // on script and name, so duplicate parameter names are not blocked by the database.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCP_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("SCP_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("SCP_FLAGS");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SCP_NAME");

                    b.Property<long>("ScriptId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCP_SCRIPT_ID");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("SCP_TYPE");

                    b.HasKey("Id");

                    b.HasIndex("ScriptId")
                        .HasDatabaseName("PA_SCRIPT_PARAMETER_SCRIPT");

                    b.ToTable("PA_SCRIPT_PARAMETER", (string)null);
                });

            // Sessions record the user, client and server versions, IP address, logon name, and
            // creation, last access and finish times.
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

                    // When an insert leaves SessionId out, PostgreSQL fills it from
                    // gen_random_uuid(). ValueGeneratedOnAdd lets EF Core read the generated value
                    // back after the insert. The index PA_SESSION_SESSION_ID on this column is not
                    // unique.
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

                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // The index on FinishedDate supports queries for sessions that have or have
                    // not ended.
                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // Users have integer keys. That is why every user foreign key in this model is an
            // integer column, while most other keys are bigint.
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

                    // LogOnName is capped at 440 characters and unique through
                    // PA_USER_UNIQUE_LOGON_NAME. Several users with a NULL logon name are still
                    // allowed, because NULLs do not collide in a PostgreSQL unique index.
                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The hash column holds at most 255 characters. Nothing in this model computes
                    // or checks it.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME");

                    b.ToTable("PA_USER", (string)null);

                    // Seeds one account with id 1 and the logon name Administrator. The
                    // PasswordHash value is stored as a precomputed string. No code in this
                    // migration derives it.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            LogOnName = "Administrator",
                            PasswordHash = "JoqYnjEaPhamr6jntlqXbuOE5V5TbFOCprROfoQgOXie3wsOXNwpGyPF4ZihbNwj"
                        });
                });

            // Per-user key-value rows. Each row can also be tied to a dashboard, model or project,
            // and each of those links is optional and indexed.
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

                    // The Value property maps to the column UAT_VALUE2. Because it has a database
                    // default, EF Core leaves the column out of an insert when the property still
                    // holds its CLR default (null for a string), and PostgreSQL stores "3". Any
                    // other value, an empty string included, is written as given.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasColumnName("UAT_VALUE2")
                        .HasDefaultValue("3");

                    b.HasKey("Id");

                    b.HasIndex("DashboardId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    // Key is indexed but not unique, so a user may hold the same key more than
                    // once, for example once per model.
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

            // Links between two user rows: GroupId and MemberId both reference PA_USER, so a group
            // is itself a user row. RoleId is a plain nullable integer here.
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

                    b.HasIndex("GroupId")
                        .HasDatabaseName("PA_USER_GROUP_GROUP_ID");

                    b.HasIndex("MemberId")
                        .HasDatabaseName("PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

            // Assigns roles to users, optionally per project. All three references are nullable.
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

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_USER_ROLE_PROJECT_ID");

                    b.HasIndex("RoleId")
                        .HasDatabaseName("PA_USER_ROLE_ROLE_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // The single seed row sets ProjectId 1 and RoleId 1 and leaves UserId unset,
                    // so that column holds NULL for this row.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            ProjectId = 1,
                            RoleId = 1
                        });
                });

            // Relationships start here. Each entity block below is a second configuration of an
            // entity mapped above and adds its foreign keys and reference navigations.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // WithMany() with no argument means DbUser has no collection back to
                    // dashboards, so this link can only be followed from the dashboard side. No
                    // OnDelete is given for this optional link, so the database constraint does
                    // not cascade. A referenced user row cannot be deleted by SQL alone, and EF
                    // Core nulls the key only on dependents it is tracking.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // Paired with the Dashboards collection that DbProject declares near the end
                    // of the method. The project link uses the same default delete rule as the
                    // user links above.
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

                    // A model owns its filters through this link, and Filters on DbModel is its
                    // inverse. No cascade is set, so a model row that still has filters cannot be
                    // removed at the database level.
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

                    // Required link with NoAction. The database rejects deleting a project while
                    // any integration table still references it, so those tables must be deleted
                    // first.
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
                    // Optional project link with no inverse collection on DbProject. Key-value
                    // rows without a project are allowed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany()
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_KEY_VALUE_STORE_PROJECT");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    // The foreign key property is CreatorId even though the navigation is
                    // CreatedByUser. The constraint is named PA_MODEL_CREATED_BY, the same as its
                    // index.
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
                    // Both user links on model attributes are required with NoAction. A user who
                    // created or last modified any model attribute cannot be deleted while those
                    // rows remain.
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

                    // Cascade: deleting a model row also deletes its attribute rows in the same
                    // statement. A model with 12 attributes removes 13 rows in total.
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
                    // Only UserId on operation status gets a constraint, and it uses the default
                    // delete rule for optional links, so there is no cascade.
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

                    // Self-reference: ParentProject and ChildProjects are two ends of the same
                    // ParentId key. No cascade is set, so a project that still has children cannot
                    // be deleted by SQL alone until they are moved or removed first.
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
                    // Required link with NoAction. A role that still has permission rows cannot be
                    // deleted until those rows are removed.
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

                    // No inverse collection is declared on DbProject for scripts, unlike
                    // Dashboards and Models, so the link is navigable only from the script side.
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
                    // Script log rows link only to their user here. ScriptId and OperationId stay
                    // plain indexed columns without constraints.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
                    // Required link with NoAction. A script's parameters must be deleted before
                    // the script itself can be.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", "Script")
                        .WithMany("Parameters")
                        .HasForeignKey("ScriptId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.NoAction)
                        .HasConstraintName("PA_SCRIPT_PARAMETER_SCRIPT");

                    b.Navigation("Script");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Sessions appear in the Sessions collection on DbUser. The link is optional,
                    // so sessions with no user are allowed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // Cascade: deleting a PA_UI_ELEMENT row deletes the user attributes tied to
                    // it. Attributes tied only to a model or project are not covered by this rule,
                    // since those two links use the default rule.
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

                    // Required link with NoAction. Deleting a user is rejected while any of their
                    // attribute rows remain.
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
                    // Group and Member point to the same user table from two sides. A user's
                    // Members collection lists rows where that user is the group, and its Groups
                    // collection lists rows where that user is the member.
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
                    // The three links are optional, each with its own inverse collection,
                    // UserRoles, on project, role and user respectively.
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

            // These final blocks only name the collection navigations that the relationship blocks
            // above referenced by string, so those collections exist in the described model.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // Four collections on DbProject, matching the WithMany names used for child projects,
            // dashboards, models and user roles.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            // RolePermissions and UserRoles are the inverses of the role links on DbRolePermission
            // and DbUserRole.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Navigation("Parameters");
                });

            // Five collections on DbUser. Attributes, Groups, Members, Sessions and UserRoles
            // correspond to the named WithMany calls above. Links that used WithMany() with no
            // argument add no collection here.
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
