/*
 * Brings a PostgreSQL database forward by adding three configuration rows, and back by deleting
 * them again. Up inserts rows keyed ExternalOAuthServerConfiguration,
 * BuiltInOAuthServerConfiguration and McpServerConfiguration into PA_CONFIGURATION. Down removes
 * those same keys. BuildTargetModel does not touch the database. It describes the whole EF Core
 * model as it stands once this migration is applied: every table, column type, index, foreign key
 * and seeded row. EF Core compares later model changes against that description when it generates
 * the next migration. When this migration is applied, EF Core runs Up; when a database is migrated
 * back below it, EF Core runs Down.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    [DbContext(typeof(PaContextPostgres))]
    [Migration("20260316095541_B-09004")]
    public class B09004 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only CFG_KEY and CFG_VALUE are supplied, so CFG_ID is left to the identity column
            // that UseIdentityByDefaultColumn sets up in the target model. Each row gets an empty
            // string as its CFG_VALUE, not NULL. The index on CFG_KEY is not unique. If any of
            // these keys already existed in the table, this insert would add a second row for it
            // rather than fail.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[,]
                {
                    { "ExternalOAuthServerConfiguration", "" },
                    { "BuiltInOAuthServerConfiguration", "" },
                    { "McpServerConfiguration", "" }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows are found by CFG_KEY rather than by CFG_ID, because Up let the database choose
            // the ids. The delete therefore does not depend on which numbers the identity sequence
            // handed out. No table in the target model has a foreign key into PA_CONFIGURATION, so
            // the order of these three deletes does not matter.
            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "ExternalOAuthServerConfiguration");

            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "BuiltInOAuthServerConfiguration");

            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "McpServerConfiguration");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The value 63 is PostgreSQL's default limit on identifier length. EF Core checks
            // names it generates for tables, indexes and constraints against this limit. Every
            // index and constraint below is given an explicit name through HasDatabaseName or
            // HasConstraintName.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.3")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Sets the model-wide default: integer keys with generated values become PostgreSQL
            // identity columns declared GENERATED BY DEFAULT. Unlike GENERATED ALWAYS, BY DEFAULT
            // lets an INSERT supply its own key. The HasData blocks below rely on that, because
            // their seed rows carry fixed Id values such as 1 to 47.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // A key/value settings table. Each row holds one named setting in CFG_KEY and its
            // value as text in CFG_VALUE. This is the table that Up and Down in this migration
            // change.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // The CLR property Id maps to CFG_ID. ValueGeneratedOnAdd tells EF Core that
                    // the database produces the value when a row is inserted without one.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("CFG_ID");

                    // Repeats the identity choice on this one column so the column keeps it
                    // explicitly, independent of the model-wide default set above. Every entity
                    // below makes the same call for its own Id.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // Keys may be up to 440 characters. Nothing here marks the column required, so
                    // CFG_KEY is nullable at the database level.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // Every setting is stored as unbounded text, whatever kind of value it holds.
                    // The seed rows below mix forms such as "600", "5000", "true", "false" and
                    // "0". Code reading a setting has to parse the string itself, and the shown
                    // data does not use one convention for booleans.
                    b.Property<string>("StringValue")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    b.HasKey("Id");

                    // A plain, non-unique index on CFG_KEY that speeds up lookups by setting name.
                    // Because it is not unique, the database itself does not stop two rows from
                    // sharing a key.
                    b.HasIndex("Key")
                        .HasDatabaseName("PA_CONFIGURATION_KEY");

                    // Passing a null schema leaves PA_CONFIGURATION in the connection's default
                    // schema rather than naming one. Every ToTable call in this model does the
                    // same.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // These are the seeded settings EF Core keeps as part of the model, numbered
                    // Id 1 to 47. Rows 45 to 47 have the same keys and empty values that Up
                    // inserts. If a seeded value is changed here in a later model, EF Core
                    // compares it with this snapshot and emits an update for that row in the next
                    // migration. Rows 41, 42 and 43 all carry the same value, "106".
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
                        },
                        new
                        {
                            Id = 44,
                            Key = "DefaultColorPalette",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 45,
                            Key = "ExternalOAuthServerConfiguration",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 46,
                            Key = "BuiltInOAuthServerConfiguration",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 47,
                            Key = "McpServerConfiguration",
                            StringValue = ""
                        });
                });

            // The entity DbDashboard is stored in PA_UI_ELEMENT, and its columns use the UIE_
            // prefix. Raw SQL must use these table and column names, while LINQ queries use the
            // property names.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // The key is a 64-bit bigint identity, unlike the 32-bit integer keys of
                    // PA_CONFIGURATION, PA_ROLE, PA_ROLE_PERMISSION, PA_USER and PA_USER_ROLE.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // This holds a PA_USER id, as the relationship section further down declares.
                    // It is nullable, so a row can exist without a recorded creator.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // The column is timestamp without time zone, so no offset is stored. Only the
                    // clock time written by the application is kept, and the code that writes it
                    // decides what that time means. Most audit dates in this model use the same
                    // column type.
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

                    // The name is capped at 440 characters. Together with ProjectId it forms the
                    // unique key declared further down.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // The element's properties are kept in a single unbounded text column, and
                    // nothing in this model gives that text any structure.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    // An integer type code with its own index, PA_UI_ELEMENT_TYPE, so rows can be
                    // filtered by type without a full scan.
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

                    // Rows in the same project must have distinct names. PostgreSQL treats NULLs
                    // in a unique index as distinct by default. So two rows with ProjectId NULL,
                    // or with Name NULL, may share the other column; for example, two elements
                    // both named "Main" with no project do not conflict.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // The entity DbFilter is stored in PA_VIEW, and its columns use the VIE_ prefix. The
            // property names differ from the column names in several places, such as
            // CreatedByUserId for VIE_CREATED_BY.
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

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    // This links the row to a PA_MODEL row through the relationship named
                    // PA_VIEW_MODEL further down. On the model side it shows up as the Filters
                    // collection.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // The property RulesJson is stored in the column VIE_CONFIGURATION as
                    // unbounded text. The database does not check that the text is valid JSON.
                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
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

            // Describes PA_INTEGRATION_TABLE, whose columns use the ITA_ prefix. Alongside the
            // usual audit columns it carries import bookkeeping such as the last import and the
            // last change commit.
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

                    // This is the only column in this entity declared as timestamp with time zone;
                    // the other dates here carry no zone. PostgreSQL stores timestamptz values as
                    // instants and converts them through the session time zone when they are read
                    // as text.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // The change commit token is limited to 40 characters. Longer values fail when
                    // written.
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

                    // MaxNumColumns, MaxNumRows and NumRows are nullable bigints. NULL therefore
                    // means no value has been stored, which is different from a stored 0.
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

                    // Unlike most ProjectId columns in this model, this one is a non-nullable
                    // long. Every integration table must belong to a project, and the relationship
                    // further down is marked required.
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

                    // Names must be unique within a project. Because ITA_PROJECT_ID can never be
                    // NULL here, only a NULL ITA_NAME can repeat within the same project.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // Describes PA_KEY_VALUE_STORE. Each row holds a key, an integer type and a text
            // value, optionally tied to a project. Only ProjectId is indexed, and nothing makes a
            // key unique, so lookups by key alone scan the table or the rows of one project.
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

            // Describes PA_MODEL, whose columns use the MOD_ prefix. Besides audit and archive
            // columns, it stores counts of cases, events, activities and attribute types as
            // nullable bigints.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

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

                    // Flags is a non-nullable int with a database default of 0.
                    // ValueGeneratedOnAdd combined with HasDefaultValue makes EF Core leave the
                    // column out of an INSERT when the property holds the CLR default, 0.
                    // PostgreSQL then fills in 0, so in both cases the row ends up with 0.
                    b.Property<int>("Flags")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(0)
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

                    // The property names do not match the column names here. NEventTypes maps to
                    // MOD_NUM_ACTIVITIES, and NCaseAttributes maps to
                    // MOD_NUM_CASE_ATTRIBUTE_TYPES. Raw SQL has to use the column names.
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

                    // A filtered unique index: (project, name) must be unique only among rows
                    // where both are set and MOD_FLAGS is not 1. Example: two rows in project 7
                    // both named "Orders" can coexist if one has MOD_FLAGS = 1. If both had flags
                    // 0, or 3, the insert would fail, because the test is plain inequality with 1
                    // and not a bit test.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Describes PA_MODEL_ATTRIBUTE, which attaches named, typed content to a model. Unlike
            // most entities here, its audit columns are non-nullable and its Content and Name
            // columns are required.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // IsRequired makes MA_CONTENT NOT NULL, so an insert with null content fails
                    // in the database. An empty string is still accepted.
                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("MA_CONTENT");

                    // A non-nullable int that must match an existing PA_USER id. The relationship
                    // further down is required and has NoAction on delete.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_CREATED_BY");

                    // A non-nullable DateTime with no database default. EF Core writes whatever
                    // value the entity holds, including DateTime.MinValue if the property was
                    // never set.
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

                    // A non-unique index led by Type and then ModelId. It serves lookups that
                    // filter by attribute type within a model.
                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Within one type and one model, attribute names must be distinct. All three
                    // columns are NOT NULL, so no NULL can slip past this check.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    // A B-tree index is led by its first column. The two indexes above begin with
                    // Type, so lookups by ModelId alone, including the cascade delete from
                    // PA_MODEL, use this separate single-column index.
                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // Describes PA_OPERATION_STATUS, one row per tracked operation, with start, end and
            // last polling times, parameters and a message. Only UserId has a foreign key in this
            // model. ModelId, ViewId, SessionId and RequestId are plain columns that the database
            // does not check against other tables.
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

                    // Another timestamp without time zone, nullable, so an operation that was
                    // never polled keeps NULL here.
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

                    // A uuid, the same type as PA_SESSION.SES_SESSION_ID. No constraint links the
                    // two columns, so a value here is not checked against existing sessions.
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

                    // The start time gets its own index, which supports range queries over when
                    // operations began.
                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Describes PA_PROJECT, which can form a tree: ParentId points back to another
            // PA_PROJECT row, through the self-referencing relationship declared further down.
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

                    // DeletedBy and DeletedDate are nullable columns on the row itself. A project
                    // can record who deleted it and when while the row still exists in the table.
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

                    // A NULL parent makes the project a root of the tree. Nothing in this model
                    // stops a project from naming itself or one of its descendants as its parent.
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

            // Describes PA_ROLE: an integer identity key, an integer Flags value and a name of up
            // to 255 characters.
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

                    // Five roles are seeded, with Ids 1, 2, 4, 5 and 6. No role with Id 3 is
                    // seeded, so code must not assume the role ids are contiguous. Roles 4, 5 and
                    // 6 share the same Flags value, 2.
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

            // Describes PA_ROLE_PERMISSION, a link table that gives a role one permission per row.
            // The role side is a required foreign key. The permission side is a plain integer
            // column, with no table behind it in this model.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRolePermission", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("ROP_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // The permission is stored as an integer with no foreign key and no index of
                    // its own. The only index on this table is on RoleId, so searches by
                    // permission value scan the table.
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

                    // Twenty-five links are seeded. Role 1 gets 15 permissions: 1 to 7, 9 to 14,
                    // 16 and 17. Role 2 gets only 4. Role 4 gets 1, 2, 4, 6 and 17. Role 5 gets 1,
                    // 6 and 17. Role 6 gets only 1. No seeded role holds permission 8 or 15.
                    // Nothing makes (RoleId, Permission) unique, so duplicates are possible if
                    // rows are added later.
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

            // Describes PA_SCRIPT, whose columns use the SCR_ prefix. A script holds its text, an
            // integer language code, flags, audit columns and an optional project.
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

                    b.Property<int?>("Language")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LANGUAGE");

                    b.Property<int?>("LastModifiedById")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("SCR_LAST_MODIFIED_DATE");

                    // The property Name maps to the column SCR_TITLE. Raw SQL and the unique index
                    // below use the column, so a search for SCR_NAME finds nothing.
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

                    // UserId is indexed as PA_SCRIPT_USER, but no relationship is declared for it.
                    // Unlike SCR_CREATED_BY and SCR_LAST_MODIFIED_BY, the database does not check
                    // it against PA_USER.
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

                    // Script titles must be unique within a project. Scripts with a NULL project,
                    // or a NULL title, are not blocked by this index, because PostgreSQL treats
                    // NULLs as distinct by default.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Describes PA_SCRIPT_LOG: one row per script run, with times, result, log text and
            // the ids of the script and operation. Only UserId has a foreign key in this model.
            // ScriptId and OperationId are plain indexed columns.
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

                    b.HasIndex("EndTime")
                        .HasDatabaseName("PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex("OperationId")
                        .HasDatabaseName("PA_SCRIPT_LOG_OPERATION_ID");

                    // A composite index on (ScriptId, Type), used to find the log rows of one
                    // script, optionally narrowed by type.
                    b.HasIndex("ScriptId", "Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    // HasIndex with the same two properties returns the index configured just
                    // above rather than creating a second one. This call adds OperationId as an
                    // INCLUDE column to PA_SCRIPT_LOG_TYPE. PostgreSQL then stores OperationId in
                    // the index leaves, so a query by script and type can read the operation ids
                    // without visiting the table rows.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(
                        b.HasIndex("ScriptId", "Type")
                            .HasDatabaseName("PA_SCRIPT_LOG_TYPE"),
                        new[] { "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Describes PA_SCRIPT_PARAMETER, with one row per declared parameter of a script.
            // ScriptId is a non-nullable long with a required foreign key, so a parameter cannot
            // exist without its script.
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

                    // Parameter names are capped at 440 characters. No unique index stops one
                    // script from declaring the same name twice.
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

            // Describes PA_SESSION: one row per session, with a database-generated uuid, the user,
            // the authentication method, client and server version strings, and creation, last
            // access and finish times.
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

                    // When a session row is inserted without a SessionId, PostgreSQL fills it with
                    // gen_random_uuid(). Because the property is a non-nullable Guid, EF Core
                    // omits it on insert while it still equals Guid.Empty, and the database
                    // default applies.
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

                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    // The uuid is indexed for lookups but not declared unique. Uniqueness of
                    // session ids therefore rests on the random generation, not on a database
                    // constraint.
                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // Describes PA_USER. PA_USER_GROUP also stores groups as PA_USER rows: both its
            // GroupId and its MemberId refer to this table. The audit columns here are
            // non-nullable and point back into this same table.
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

                    // Every user must name an existing creator, and the foreign key is required
                    // with NoAction. Deleting a user who created others therefore fails while
                    // those rows still refer to them.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("USR_CREATED_BY");

                    // CURRENT_TIMESTAMP returns a value with a time zone. Stored into timestamp
                    // without time zone, it becomes the local clock time of the session's TimeZone
                    // setting. EF Core omits the column while the property holds
                    // default(DateTime), and the database default applies.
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

                    // The CURRENT_TIMESTAMP default applies only when a row is inserted without a
                    // value. An UPDATE changes this column only if the application writes it.
                    b.Property<DateTime>("LastModifiedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_LAST_MODIFIED_DATE")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    // A nullable int counter. NULL and 0 are distinct states for any code that
                    // reads it.
                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // The stored hash may be up to 255 characters. Longer values fail when
                    // written.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_USER_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_USER_LAST_MODIFIED_BY");

                    // Logon names must be unique. LogOnName is nullable, and PostgreSQL treats
                    // NULLs as distinct in a unique index, so any number of users may have no
                    // logon name.
                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME");

                    b.ToTable("PA_USER", (string)null);

                    // Seeds user 1 with CreatedByUserId and LastModifiedByUserId both set to 1.
                    // The required self-referencing foreign keys are satisfied by the row itself.
                    // Both dates are given fixed values, so the seed data stays identical each
                    // time EF Core compares the model.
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

            // Describes PA_USER_ATTRIBUTE: key/value entries that belong to one user and may also
            // refer to a dashboard, model or project.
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

                    // The property is required, so the column is NOT NULL, and the database
                    // default is the string "3". EF Core omits the column from an INSERT while the
                    // property is null. Inserting an attribute without setting Value therefore
                    // stores "3" instead of failing. The column is named UAT_VALUE2.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasDefaultValue("3")
                        .HasColumnName("UAT_VALUE2");

                    b.HasKey("Id");

                    b.HasIndex("DashboardId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    // A non-unique index on the attribute key. Nothing stops a user from holding
                    // several rows with the same key.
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

            // Describes PA_USER_GROUP. Each row links a member to a group, and both columns point
            // at PA_USER rows. An optional RoleId is also stored.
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

                    // RoleId has neither an index nor a relationship in this model, so the
                    // database does not check it against PA_ROLE.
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

            // Describes PA_USER_ROLE, which assigns a role to a user, optionally within a project.
            // All three links are nullable, and each has its own index.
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

                    // Gives seeded user 1 the seeded role 1 with no project. This row, user 1 and
                    // role 1 must all exist together for the seed data to load.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            RoleId = 1,
                            UserId = 1
                        });
                });

            // From here on, each entity is configured a second time. These blocks add
            // relationships and navigations to the entities whose columns are set up above.
            // Calling Entity again for the same type extends its existing configuration rather
            // than replacing it.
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

                    // Dashboards belong to a project, and the project sees them through its
                    // Dashboards collection. The constraint is named PA_UI_ELEMENT_PROJECT, after
                    // the table rather than the entity.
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

                    // A filter links to its model through PA_VIEW_MODEL, and the model lists its
                    // filters in the Filters collection declared at the end.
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

                    // The project link is required and uses NoAction. PostgreSQL refuses to delete
                    // a project while any integration table still refers to it, and the statement
                    // fails instead of cascading.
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
                    // Key/value store rows can optionally belong to a project. PA_PROJECT has no
                    // collection for them, so the link is navigable only from the store row.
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

                    // Models are reachable from their project through its Models collection.
                    // Because ProjectId is nullable, a model may exist outside any project, and
                    // then the filtered unique index does not apply to it.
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
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID");

                    // Deleting a model cascades to its attributes: PostgreSQL removes every
                    // PA_MODEL_ATTRIBUTE row that refers to it. The user links above use NoAction
                    // instead, so deleting a user fails while attributes still name them.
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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    // Operations can be linked to a user. PA_USER has no collection for them, so
                    // the link is navigable only from the operation.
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

                    // The self-reference that builds the project tree: a child points at its
                    // parent through ParentId, and the parent lists its children in ChildProjects.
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
                    // A required link to the role with NoAction. Deleting a role fails while any
                    // of its permission rows remain, so those rows must be removed first. The
                    // constraint is named PA_PA_ROLE_PERMISSION_ROLE.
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
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedById")
                        .HasConstraintName("PA_SCRIPT_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedById")
                        .HasConstraintName("PA_SCRIPT_LAST_MODIFIED_BY");

                    // The project link is optional, and PA_PROJECT has no collection for scripts.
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
                    // Only the user column of a script log is bound to another table. Its ScriptId
                    // and OperationId columns have no relationship in this model.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
                    // A required link with NoAction. A script that still has parameters cannot be
                    // deleted until the parameters are removed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", "Script")
                        .WithMany("Parameters")
                        .HasForeignKey("ScriptId")
                        .OnDelete(DeleteBehavior.NoAction)
                        .IsRequired()
                        .HasConstraintName("PA_SCRIPT_PARAMETER_SCRIPT");

                    b.Navigation("Script");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Sessions point to their user, and the user lists them in its Sessions
                    // collection. UserId is nullable, so a session can be stored without a user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both audit links on PA_USER point back into PA_USER, and both are required
                    // with NoAction. A user still named as the creator or last modifier of any
                    // user, including themselves, cannot be deleted.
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
                    // Deleting a dashboard makes PostgreSQL delete the user attribute rows that
                    // refer to it. This is the only cascade on this table; the model and project
                    // links declare no delete behaviour.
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

                    // Every attribute must belong to an existing user. NoAction means a user who
                    // still has attributes cannot be deleted until those rows are removed.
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
                    // Both ends of a group membership are PA_USER rows. Group lists its Members,
                    // and Member lists its Groups, so a user can appear on either side.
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
                    // A role assignment can be scoped to a project. The project, the role and the
                    // user each list their assignments in a UserRoles collection, declared in the
                    // blocks that follow.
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

            // These final blocks declare the collection side of relationships whose foreign keys
            // are configured above. Dashboards expose the user attributes that point at them.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // A project exposes four collections: child projects, dashboards, models and user role
            // assignments. Each one is matched by a HasOne ... WithMany call above that names it.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            // A role exposes its permission rows and the user assignments that use it.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Navigation("Parameters");
                });

            // A user exposes attributes, group memberships from both sides, sessions and role
            // assignments. Groups and Members both come from PA_USER_GROUP and differ only in
            // which column matches the user.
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
