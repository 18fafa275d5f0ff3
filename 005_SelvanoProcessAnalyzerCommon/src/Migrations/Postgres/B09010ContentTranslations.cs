/*
 * Adds one configuration entry to a PostgreSQL database through EF Core and records the entity
 * model the database matches once that entry exists. Up inserts a PA_CONFIGURATION row whose key
 * is ContentTranslations and whose value is empty text. Down deletes by that key, so reverting
 * removes what Up added. BuildTargetModel rebuilds the model from string-named entity types rather
 * than the entity classes: its tables, columns, indexes, seed rows and relationships. Its seed
 * list for PA_CONFIGURATION already holds ContentTranslations as Id 49, so the snapshot and Up
 * describe the same end state.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <summary>
    /// Binds this migration to the PostgreSQL context type, so EF Core lists it only among that
    /// context's migrations. EF Core orders pending migrations by the id string in the Migration
    /// attribute. After Up completes, it records that id in the migrations history table, and Down
    /// removes the id again when the migration is reverted.
    /// </summary>
    [DbContext(typeof(PaContextPostgres))]
    [Migration("20260520061153_B-09010-ContentTranslations")]
    public class B09010ContentTranslations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only CFG_KEY and CFG_VALUE are named, so CFG_ID comes from the column's identity
            // default and is not supplied here. CFG_VALUE is set to the empty string, not null, so
            // readers of this key get empty text until someone sets it. The CFG_KEY index in the
            // model below is not unique, so nothing in this model rejects a second row with the
            // same key.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[] { "ContentTranslations", "" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by key value rather than by Id. The generated DELETE matches every
            // PA_CONFIGURATION row whose CFG_KEY equals ContentTranslations, so a duplicate row
            // would be removed as well. If no such row exists, nothing is deleted and the step
            // still succeeds. Any value written to the key after Up ran is lost when the migration
            // is reverted.
            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "ContentTranslations");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes identity by default the key strategy across the model, which maps to GENERATED
            // BY DEFAULT AS IDENTITY. Unlike GENERATED ALWAYS, it accepts explicit key values. The
            // HasData seed rows below depend on that when they set Id 1, 2 and so on.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // DbConfiguration is a key/value table: each row pairs a CFG_KEY name with a CFG_VALUE
            // held as text. Numeric and boolean settings are stored as strings, for example the
            // timeout "600" or the flag "true". Any parsing into numbers or booleans therefore
            // happens in the code that reads them.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // The int key maps to CFG_ID. With ValueGeneratedOnAdd, EF Core leaves the
                    // column out of an INSERT while the property still holds 0, then reads back
                    // the value PostgreSQL assigned.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("CFG_ID");

                    // Sets the identity by default strategy on CFG_ID itself, in line with the
                    // model-wide call above. Every entity key below repeats the same pair of
                    // calls.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // CFG_KEY is limited to 440 characters, both in EF Core's model and in the
                    // column type. PostgreSQL counts characters, not bytes, for character varying,
                    // so a 440-character key with multibyte letters still fits.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // The column is text, which has no length limit in PostgreSQL, so long values
                    // are not cut off. The property is nullable, yet the seed rows below use empty
                    // strings rather than null for unset settings.
                    b.Property<string>("StringValue")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    // Rows are identified by the numeric Id, not by Key, so EF Core matches the
                    // HasData rows below across snapshots by their Id.
                    b.HasKey("Id");

                    // Creates a non-unique B-tree index named PA_CONFIGURATION_KEY. Lookups by key
                    // can use it, but it does not stop two rows from sharing one key.
                    b.HasIndex("Key")
                        .HasDatabaseName("PA_CONFIGURATION_KEY");

                    // A null schema leaves the table unqualified, so PostgreSQL resolves it
                    // through the connection's search path rather than a named schema.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Seeds 49 rows with contiguous Ids 1 through 49. EF Core compares these rows
                    // by Id with the previous snapshot: a new Id becomes InsertData, a changed
                    // value becomes UpdateData and a dropped Id becomes DeleteData. Id 49 is
                    // ContentTranslations with an empty value, the row this migration's Up adds.
                    // Editing a value here changes existing databases only through a later
                    // migration that carries the change. The three version keys all hold "106".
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
                        },
                        new
                        {
                            Id = 48,
                            Key = "AIAgentDefaultModelName",
                            StringValue = ""
                        },
                        new
                        {
                            Id = 49,
                            Key = "ContentTranslations",
                            StringValue = ""
                        });
                });

            // DbDashboard is stored in PA_UI_ELEMENT, so the entity name and the table name
            // differ. Its columns all share the UIE_ prefix. Apart from the key, every column is
            // nullable: the value-type properties are declared nullable, and no string property is
            // IsRequired.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // Uses a bigint key, unlike the int keys of configuration, roles and users.
                    // Columns that point here, such as UAT_DASHBOARD_ID, are bigint to match.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // CreatedBy and LastModifiedBy are int because PA_USER's key is int. The
                    // relationships declared further down link them to users; these property lines
                    // only define the columns.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // A timestamp without time zone stores the clock reading with no offset. The
                    // value read back equals the value written, whatever time zone the server or
                    // session uses.
                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("UIE_DESCRIPTION");

                    // Identifier is unbounded text with no index, so lookups by it scan the table
                    // unless another index exists outside this model.
                    b.Property<string>("Identifier")
                        .HasColumnType("text")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    // Name is capped at 440 characters. The unique index below requires it to be
                    // unique together with ProjectId.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // PropertiesString holds its content as unbounded text in UIE_PROPERTIES. The
                    // column name drops the String suffix that the property carries.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_TYPE");

                    b.HasKey("Id");

                    // Gives each audit and owner column its own index. PostgreSQL does not index
                    // foreign-key columns by itself, so these named indexes are what make joins
                    // and lookups on the columns fast.
                    b.HasIndex("CreatedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex("LastModifiedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_UI_ELEMENT_PROJECT_ID");

                    // Type is a nullable integer with its own index, so queries that filter on the
                    // element type can use PA_UI_ELEMENT_TYPE.
                    b.HasIndex("Type")
                        .HasDatabaseName("PA_UI_ELEMENT_TYPE");

                    // Makes (ProjectId, Name) unique. Two elements named Overview in project 5
                    // collide, while the same name in projects 5 and 6 is allowed. PostgreSQL
                    // treats nulls as distinct in a unique index, so rows with a null ProjectId or
                    // a null Name never conflict with each other.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // DbFilter is stored in PA_VIEW with VIE_ columns. Some property names differ from
            // their columns: RulesJson maps to VIE_CONFIGURATION, and the audit ids map to
            // VIE_CREATED_BY and VIE_LAST_MODIFIED_BY.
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

                    // Flags is a plain nullable integer. This model puts no range or check
                    // constraint on it, or on PublishMode further down.
                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_FLAGS");

                    b.Property<int?>("LastModifiedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("VIE_LAST_MODIFIED_DATE");

                    // ModelId ties each row to a DbModel through the relationship declared later.
                    // That relationship also fills the model's Filters collection.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // RulesJson is stored as text, not as a json or jsonb column, so PostgreSQL
                    // does not check that its content parses.
                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
                        .HasColumnName("VIE_CONFIGURATION");

                    // As in the other tables, only the three id columns get indexes; name and date
                    // columns are searched without one.
                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_VIEW_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_VIEW_LAST_MODIFIED_BY");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // DbIntegrationTable maps to PA_INTEGRATION_TABLE with ITA_ columns. ProjectId is its
            // only non-nullable foreign-key column, and the relationship below makes the project
            // required.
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

                    // LastChangeCommitDate is the only column in this model stored as timestamp
                    // with time zone. Every other date column uses timestamp without time zone, so
                    // comparing values across the two kinds needs a conversion.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // LastChangeCommitToken is capped at 40 characters by character varying(40).
                    // PostgreSQL rejects a longer value with an error rather than shortening it,
                    // unless the excess characters are all spaces.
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

                    // MaxNumColumns, MaxNumRows and NumRows are nullable bigint counts. This model
                    // sets no rule between them, such as NumRows staying below MaxNumRows.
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

                    // ProjectId is a non-nullable long, so every row names a project. An unset
                    // property keeps 0, which is written as is and then fails the
                    // PA_INTEGRATION_TABLE_PROJECT foreign key unless a project with Id 0 exists.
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

                    // Makes (ProjectId, Name) unique. ProjectId can't be null, so only rows with a
                    // null Name escape the check. Two tables named Orders in project 2 collide,
                    // but Orders in projects 2 and 3 do not.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // DbKeyValueStore maps to PA_KEY_VALUE_STORE. Each row has a KVS_KEY of up to 440
            // characters, an optional project, an integer Type and a text Value. Unlike
            // PA_CONFIGURATION, KVS_KEY gets no index here; only KVS_PROJECT_ID does, and nothing
            // in the model makes a key unique within a project.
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

            // DbModel maps to PA_MODEL, and several property names differ from their columns.
            // CreatorId is MOD_CREATED_BY, LastImporterId is MOD_LAST_IMPORT_BY and LastModifierId
            // is MOD_LAST_MODIFIED_BY. The N-prefixed counts map to MOD_NUM_ columns, with
            // NEventTypes stored as MOD_NUM_ACTIVITIES.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // ArchivedByUserId and ArchivedDate are plain columns here. Neither gets an
                    // index or a relationship below.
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

                    // Flags is a non-nullable int with a database default of 0. That default
                    // equals the CLR default, so EF Core omits the column when the property is 0
                    // and PostgreSQL fills in 0. Any other value is sent as given. Either way the
                    // row ends up with a number, which the filtered unique index below depends on.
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

                    // The five count columns are nullable bigint, so null and 0 are distinct
                    // stored values. Code that sums or compares them has to handle null
                    // separately.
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

                    // Builds a partial unique index. Only rows with a non-null project, a non-null
                    // name and MOD_FLAGS other than 1 take part. In project 3, two models named
                    // Orders with flags 0 conflict. One with flags 0 and one with flags 1 can
                    // coexist, as can any number of rows with flags 1. The test compares the whole
                    // value, so a row with flags 3 is still checked. Column names are quoted in
                    // the filter because PostgreSQL folds unquoted identifiers to lower case.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Content and Name are IsRequired, so their columns are NOT NULL. The audit ids,
            // dates, ModelId and Type are non-nullable value types. PostgreSQL therefore rejects a
            // row that lacks a value for any of them.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModelAttribute", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("MA_CONTENT");

                    // The user ids here are non-nullable ints, matching the required relationships
                    // declared later. Unlike most other tables, an attribute can't exist without a
                    // recorded creator and last modifier.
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

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Three indexes overlap on ModelId. (Type, ModelId) serves lookups by type
                    // within a model, and the unique (Type, ModelId, Name) enforces names. ModelId
                    // alone covers queries that don't filter on Type, which a B-tree led by Type
                    // can't serve by seeking.
                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Names are unique per type and model. Model 8 can hold a type 1 and a type 2
                    // attribute both named Region, but not two type 1 attributes named Region. All
                    // three columns are NOT NULL, so no row escapes the check.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // DbOperationStatus maps to PA_OPERATION_STATUS. Of its id columns, only UserId gets a
            // relationship later. SessionId, ModelId and ViewId are plain columns in this model,
            // so the database does not check that they point at existing rows.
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

                    // Start, end and last polling times are nullable, so a row can be stored
                    // before any of them is known. The schema sets no ordering rule between them.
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

                    // SessionId is a nullable uuid, the same type as SES_SESSION_ID in PA_SESSION,
                    // not the bigint SES_ID key. It is indexed below but not tied to that table.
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

                    // Indexes session, start time and user. Lookups by ModelId or ViewId have no
                    // index in this model.
                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_OPERATION_STATUS_SESSION_ID");

                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // DbProject maps to PA_PROJECT. Projects can nest through ParentId, which points back
            // into PA_PROJECT via a relationship declared later. Unlike models, scripts and
            // dashboards, project names have no uniqueness index, so two projects can share a
            // name.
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

                    // DeletedBy and DeletedDate are columns on the row itself, and DeletedBy has
                    // its own index and user relationship below.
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

            // DbRole maps to PA_ROLE. Role names are capped at 255 characters, below the 440 used
            // for most names, and have no uniqueness index.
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

                    // Seeds five roles with explicit Ids 1, 2, 4, 5 and 6. Their Flags are 3 for
                    // Administrator, 1 for ModelCreator and 2 for Designer, Analyzer and Viewer.
                    // The permission and user-role seed rows below refer to roles by these Ids, so
                    // changing an Id also means changing those rows.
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

            // DbRolePermission maps to PA_ROLE_PERMISSION, and each row pairs one role with one
            // integer permission. Permission maps to ROP_PERMISSION_ID but has no relationship or
            // index here, so the database accepts any integer in it.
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

                    // Seeds 25 role-permission pairs. Role 1 gets 15 permissions: 1 to 7, 9 to 14,
                    // 16 and 17. Role 2 gets only 4, role 4 gets 1, 2, 4, 6 and 17, role 5 gets 1,
                    // 6 and 17, and role 6 gets only 1. Every RoleId here matches a seeded role,
                    // as the required relationship below demands.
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

            // DbScript maps to PA_SCRIPT, and Name is stored in SCR_TITLE. Alongside the audit
            // ids, it has both ProjectId and UserId, each indexed. Only the project and the two
            // audit users get relationships later, so UserId stays a plain column.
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

                    // Language is a nullable integer with no check on its range.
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

                    // Makes (ProjectId, Name) unique. Scripts with a null ProjectId or a null
                    // title are not checked against each other, because PostgreSQL treats nulls as
                    // distinct.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // DbScriptLog maps to PA_SCRIPT_LOG. ScriptId and OperationId are plain indexed
            // columns with no relationships; only UserId is linked to PA_USER.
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

                    // Builds a composite index whose last column is descending. Within each
                    // ScriptId and Type pair, entries run from the highest Id to the lowest. A
                    // query that filters on both columns and orders by Id descending can then read
                    // the first entries without sorting. IsDescending takes one flag per column,
                    // in the order the columns are listed.
                    b.HasIndex("ScriptId", "Type", "Id")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("PA_SCRIPT_LOG_SCRIPT_TYPE_ID");

                    // Declares the single-column index on Type. The call after it looks up the
                    // same index by the same property and adds included columns, rather than
                    // creating a second index.
                    b.HasIndex("Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    // IncludeProperties adds an INCLUDE clause, which makes PA_SCRIPT_LOG_TYPE a
                    // covering index. A query that filters on Type and reads only ScriptId,
                    // StartTime, EndTime, Result and OperationId can be answered from the index
                    // alone. The included columns are stored in the index, but the index can't
                    // search on them.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // DbSession maps to PA_SESSION. Each row has a bigint key and a separate uuid
            // SessionId. PA_OPERATION_STATUS stores the uuid, not the bigint key.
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

                    // SessionId is non-nullable, and PostgreSQL generates it with
                    // gen_random_uuid() when EF Core sends no value. Because of
                    // ValueGeneratedOnAdd, EF Core treats Guid.Empty as unset. A new session left
                    // at Guid.Empty therefore gets a random uuid, while any other Guid is stored
                    // as given.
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

                    // UserLogonName has the same 440-character limit as USR_LOGON_NAME in PA_USER,
                    // so any stored logon name fits. It is a copy of the name, not a foreign key.
                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // FinishedDate has its own index, so queries on whether or when sessions
                    // finished can use it. The SessionId index that follows is a plain index, not
                    // a unique one.
                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // DbUser maps to PA_USER. CreatedByUserId and LastModifiedByUserId are non-nullable,
            // and the required relationships later tie them back to PA_USER. Every user row
            // therefore has to name an existing creator and last modifier.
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

                    // CreatedDate and LastModifiedDate default to CURRENT_TIMESTAMP. EF Core omits
                    // them only when the property equals default(DateTime). A new user left unset
                    // gets the transaction's start time, converted to the session time zone
                    // because the column stores no zone. Any explicit value is kept.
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

                    // LoginAttemptsCount and BlockedDate are nullable, so a user row starts with
                    // neither set unless code writes them.
                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // PasswordHash is capped at 255 characters, so PostgreSQL rejects any longer
                    // stored value with an error.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_USER_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_USER_LAST_MODIFIED_BY");

                    // Makes logon names unique. PostgreSQL's default collation compares
                    // case-sensitively, so Admin and admin count as different names. Null logon
                    // names never conflict with each other.
                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME");

                    b.ToTable("PA_USER", (string)null);

                    // Seeds one user with Id 1, whose CreatedByUserId and LastModifiedByUserId are
                    // also 1. The row therefore satisfies its own required self-references. The
                    // dates use DateTimeKind.Unspecified, which matches the timestamp without time
                    // zone columns. The logon name Administrator occupies the unique index, so no
                    // other user can take it.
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

            // DbUserAttribute maps to PA_USER_ATTRIBUTE: a key/value pair owned by one user, each
            // indexed. It can also be scoped to a dashboard, a model or a project. UserId is
            // non-nullable; the three scope ids are nullable.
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

                    // Value is required, lives in column UAT_VALUE2 and has a database default of
                    // "3". For a string, EF Core treats null as unset. Saving an attribute whose
                    // Value is null therefore omits the column, and the row stores "3". An empty
                    // string counts as set, so it is sent and stored as empty.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasColumnName("UAT_VALUE2")
                        .HasDefaultValue("3");

                    b.HasKey("Id");

                    b.HasIndex("DashboardId")
                        .HasDatabaseName("PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    // The Key index is not unique, so one user can hold several rows with the same
                    // key, for example one per dashboard.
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

            // GroupId and MemberId both point into PA_USER, so a group is itself a user row. A
            // membership is a row that pairs two user ids. RoleId is a plain nullable column here
            // with no relationship. No unique index stops the same pair from appearing twice.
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

            // DbUserRole maps to PA_USER_ROLE and assigns a role to a user within a project. All
            // three ids are nullable and indexed separately. No unique index covers the triple, so
            // an identical assignment can be stored twice.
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

                    // Seeds one assignment, Id 1, which grants role 1 on project 1. UserId is not
                    // set, so the row stores null in URO_USER_ID.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            ProjectId = 1L,
                            RoleId = 1
                        });
                });

            // From here on, relationships are declared entity by entity, once all the tables
            // exist. For PA_UI_ELEMENT, the two audit links use WithMany() with no argument, so
            // DbUser gets no collection of dashboards. The project link pairs with
            // DbProject.Dashboards.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // No OnDelete is given and the column is nullable, so EF Core's default for
                    // optional relationships applies. HasConstraintName fixes the foreign-key name
                    // in PostgreSQL, replacing the FK_ name EF Core would generate. A later
                    // migration has to use this name to drop or change the constraint.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // Pairs with DbProject.Dashboards, so loading a project's Dashboards follows
                    // UIE_PROJECT_ID.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", "Project")
                        .WithMany("Dashboards")
                        .HasForeignKey("ProjectId")
                        .HasConstraintName("PA_UI_ELEMENT_PROJECT");

                    // These Navigation calls register CreatedByUser, LastModifiedByUser and
                    // Project as reference navigations on this side of each relationship.
                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");

                    b.Navigation("Project");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbFilter", b =>
                {
                    // The filter's foreign-key constraints take the same names as its indexes,
                    // PA_VIEW_CREATED_BY and PA_VIEW_LAST_MODIFIED_BY. The two are separate
                    // objects in PostgreSQL.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .HasConstraintName("PA_VIEW_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .HasConstraintName("PA_VIEW_LAST_MODIFIED_BY");

                    // Pairs with DbModel.Filters. No OnDelete is given, so deleting a model with
                    // filters follows EF Core's default for an optional relationship rather than
                    // cascading.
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

                    // Marked required, with NoAction on delete. PA_INTEGRATION_TABLE_PROJECT
                    // therefore has NO ACTION, and PostgreSQL refuses to delete a project while
                    // integration tables still name it, so those rows must be deleted first.
                    // DbProject declares no collection for them.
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
                    // Key/value rows link to a project optionally. A row with a null ProjectId is
                    // allowed and has no project.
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

                    // Pairs with DbProject.Models. This is the link whose nullable ProjectId the
                    // partial unique index on PA_MODEL filters on.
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
                    // Required with NoAction. The database refuses to delete a user who created a
                    // model attribute while that attribute exists. The same applies below to the
                    // user who last modified it.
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

                    // Cascade on delete: deleting a model also deletes its PA_MODEL_ATTRIBUTE rows
                    // through the constraint, and EF Core removes tracked attribute entities too.
                    // This is one of only two cascading links in the model; the other is from
                    // dashboard to user attribute.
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
                    // Links each operation to its user through PA_OPERATION_STATUS_USER. DbUser
                    // declares no collection for operations.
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

                    // A self-reference: ParentProject points at another PA_PROJECT row, and
                    // ChildProjects gives the reverse list. No OnDelete is set, so the model
                    // defines no cascade down the project tree.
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
                    // Required role with NoAction. The database won't delete a role while
                    // PA_ROLE_PERMISSION rows reference it, so its permissions must be removed
                    // first. The constraint is named PA_PA_ROLE_PERMISSION_ROLE exactly as
                    // written, and any later migration that drops it must use that name.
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
                    // Scripts link to their creator, last modifier and project. DbUser and
                    // DbProject declare no collection for scripts.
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
                    // Only UserId in PA_SCRIPT_LOG gets a foreign key, PA_SCRIPT_LOG_USER_ID. That
                    // name matches the index on the same column.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // Pairs with DbUser.Sessions through SES_USER_ID. A session row with a null
                    // UserId is allowed.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both audit links point back into PA_USER, are required and use NoAction. A
                    // user that other user rows name as creator or last modifier can't be deleted
                    // until those rows point elsewhere. A row that names only itself does not
                    // block its own deletion, because the referencing row goes at the same time.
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
                    // Deleting a dashboard deletes the user attributes that point at it, through
                    // ON DELETE CASCADE on PA_USER_ATTRIBUTE_DASHBOARD. The model and project
                    // links that follow set no OnDelete and use nullable columns, so they follow
                    // EF Core's default for optional relationships instead.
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

                    // Required with NoAction. A user with attribute rows can't be deleted until
                    // those rows are removed, and DbUser.Attributes lists them.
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
                    // Group and Member both target DbUser, each with its own inverse.
                    // DbUser.Members lists rows where the user is the group. DbUser.Groups lists
                    // rows where the user is the member.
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
                    // A user-role row can point at a project, a role and a user, each optional.
                    // The inverse collections are DbProject.UserRoles, DbRole.UserRoles and
                    // DbUser.UserRoles.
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

            // These last blocks only declare inverse collections, once every relationship that
            // feeds them is in place. Each name must match a WithMany argument above; here
            // UserAttributes matches the PA_USER_ATTRIBUTE_DASHBOARD link.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    // Filters is filled by the PA_VIEW_MODEL link. DbModel has no collection for
                    // its attributes because that link used WithMany() with no name.
                    b.Navigation("Filters");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    // DbProject gets four collections. ChildProjects comes from the parent
                    // self-reference, and Dashboards, Models and UserRoles come from their tables'
                    // project links. Project links from scripts, integration tables, key/value
                    // rows and user attributes add no collection.
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    // A role reaches its permissions through RolePermissions and its assignments
                    // through UserRoles, both keyed on the role's int Id.
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // DbUser gets five collections. Attributes comes from PA_USER_ATTRIBUTE,
                    // Groups and Members from the two PA_USER_GROUP links, Sessions from
                    // PA_SESSION and UserRoles from PA_USER_ROLE. The audit references elsewhere
                    // used WithMany() with no name, so they add no collection here.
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
