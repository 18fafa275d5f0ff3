/*
 * Adds one configuration row keyed OpenAIUrl to PA_CONFIGURATION and records the entity model of
 * the PostgreSQL context as it stands once that row exists. EF Core calls Up to move the database
 * forward and Down to revert it, so the two act as inverses for that one key. BuildTargetModel
 * issues no SQL. It describes the tables, columns, indexes, relationships and seeded rows after
 * this step, and its seeded configuration list carries the same OpenAIUrl entry that Up inserts.
 * The class attributes bind the migration to the PostgreSQL context and give it the identifier
 * kept in the migrations history table.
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
    [Migration("20260818121741_B09160OpenAIUrl")]
    public class B09160OpenAIUrl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Inserts a single key/value pair and leaves every other configuration row untouched.
            // CFG_KEY is the primary key of PA_CONFIGURATION, so if a row with key OpenAIUrl is
            // already present the INSERT fails with a key violation and the migration does not
            // complete. The value written here is the same one seeded for OpenAIUrl in
            // BuildTargetModel. If either side is edited alone, the model recorded by this
            // migration no longer describes what Up wrote to the table.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[] { "OpenAIUrl", "https://api.openai.com/v1/chat/completions" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the row by its key column alone, so whatever value the row holds at that
            // moment is deleted, including one that was edited after Up ran. Running Down and then
            // Up again therefore brings back the value written by Up, not a customised one. If no
            // row with that key exists, the DELETE simply matches nothing.
            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "OpenAIUrl");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes PostgreSQL identity columns declared GENERATED BY DEFAULT the model-wide
            // strategy for generated integer keys. Such a column still accepts an explicit value
            // on insert, which the seeded roles, role permissions, user and user role below depend
            // on, since they carry fixed Ids. A GENERATED ALWAYS column would reject those
            // explicit values unless the insert used an override clause. The per-entity
            // UseIdentityByDefaultColumn calls state the same choice on the individual Id
            // properties.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Configuration is a plain key/value table keyed by a natural string rather than a
            // generated number. Entity types in this model are named by strings instead of CLR
            // types, so the recorded model does not depend on the current shape of the entity
            // classes. The blocks for each entity first declare properties and keys here, and
            // relationships are added further down once all types are declared.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // The key is capped at 440 characters by both the length metadata and the
                    // column type. PostgreSQL rejects a longer key with a value-too-long error
                    // instead of cutting it, except when the excess consists only of trailing
                    // spaces.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("CFG_KEY");

                    // Values are unbounded text with no type information, so numbers and switches
                    // in the seed data are strings such as "600", "5000" or "true". The seeded
                    // switches do not share one form: some use "true"/"false" while others use
                    // "0", so any code reading a key has to parse that key's own form.
                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("CFG_VALUE");

                    // The primary key carries the explicit name PK_PA_CONFIGURATION and makes each
                    // key unique. Down depends on this, since it identifies the row to delete by
                    // CFG_KEY alone. Lookups by key use the primary key index.
                    b.HasKey("Key")
                        .HasName("PK_PA_CONFIGURATION");

                    // A null schema leaves the table unqualified, so it is created and found in
                    // the connection's default schema. The other ToTable calls in this model pass
                    // null in the same way.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // Seed rows recorded in the model. EF Core compares seeded rows between model
                    // versions and turns the differences into InsertData, UpdateData or DeleteData
                    // steps. The OpenAIUrl entry in this list matches the row Up inserts. Editing
                    // a default here changes no existing database by itself; only a migration that
                    // carries the change writes it. The three version keys near the end are seeded
                    // with the same value.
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
                            Key = "OpenAIUrl",
                            Value = "https://api.openai.com/v1/chat/completions"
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

            // Dashboards are stored in PA_UI_ELEMENT with UIE_ column prefixes, so raw SQL has to
            // use those table and column names, not the entity and property names. Only columns,
            // keys and indexes are configured here. The foreign keys to users and projects are
            // added in the relationship block for the same entity further down.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // The long Id is generated by the database on insert. Because of
                    // ValueGeneratedOnAdd, EF Core leaves the column out of the INSERT when the
                    // property holds the CLR default 0 and reads the generated value back
                    // afterwards. The same pattern appears on the other entities' Id properties.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    // Makes this bigint Id a GENERATED BY DEFAULT identity column. An insert that
                    // supplies an Id keeps it, and an insert that omits it draws the next value
                    // from the identity sequence.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // The audit columns are nullable integers referring to PA_USER through
                    // constraints declared later. A null stores no user, and the foreign key is
                    // checked only for non-null values.
                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_CREATED_BY");

                    // Stored as timestamp without time zone, so PostgreSQL keeps the wall-clock
                    // value with no offset attached. Code writing and comparing these dates has to
                    // agree on one zone itself.
                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_CREATED_DATE");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("UIE_DESCRIPTION");

                    // Identifier is unbounded text with no index or uniqueness rule in this model,
                    // so lookups by it scan the table and duplicate identifiers are accepted.
                    b.Property<string>("Identifier")
                        .HasColumnType("text")
                        .HasColumnName("UIE_IDENTIFIER");

                    b.Property<int?>("LastModifiedBy")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_LAST_MODIFIED_BY");

                    b.Property<DateTime?>("LastModifiedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("UIE_LAST_MODIFIED_DATE");

                    // The name is capped at 440 characters and, together with ProjectId, forms the
                    // unique index below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("UIE_NAME");

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_PROJECT_ID");

                    // The dashboard's properties are held as one text value in UIE_PROPERTIES. The
                    // column type imposes no structure, so the database does not validate the
                    // content.
                    b.Property<string>("PropertiesString")
                        .HasColumnType("text")
                        .HasColumnName("UIE_PROPERTIES");

                    // Type is a nullable integer with its own index. No check constraint limits
                    // it, so any int value, or null, can be stored.
                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("UIE_TYPE");

                    b.HasKey("Id");

                    // Indexes on the audit foreign key columns speed up the referential check when
                    // a PA_USER row is deleted, because the database must look for referencing
                    // dashboards, and they also serve queries filtering by creator or modifier.
                    b.HasIndex(new[] { "CreatedBy" }, "PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex(new[] { "Type" }, "PA_UI_ELEMENT_TYPE");

                    // Keeps dashboard names unique within a project. PostgreSQL treats NULLs as
                    // distinct in a unique index, so a null ProjectId or null Name never collides.
                    // Example: two dashboards named Sales with ProjectId 5 conflict and the second
                    // insert fails, while two named Sales with no project are both accepted.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // Filter rows are stored in PA_VIEW with VIE_ columns, each optionally tied to one
            // model through VIE_MODEL_ID. No unique index covers the name, so two filters on the
            // same model may carry the same name.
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

                    // Flags is a nullable integer with no default or constraint, so null and 0 are
                    // distinct stored states and any int value is accepted.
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

                    b.Property<string>("Name")
                        .HasColumnType("text")
                        .HasColumnName("VIE_NAME");

                    // PublishMode is a plain nullable integer; nothing at the database level
                    // limits it to particular values.
                    b.Property<int?>("PublishMode")
                        .HasColumnType("integer")
                        .HasColumnName("VIE_PUBLISH_MODE");

                    // The property is called RulesJson but the column is VIE_CONFIGURATION. It is
                    // plain text, so the database does not check that the content is well-formed
                    // JSON.
                    b.Property<string>("RulesJson")
                        .HasColumnType("text")
                        .HasColumnName("VIE_CONFIGURATION");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_VIEW_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_VIEW_LAST_MODIFIED_BY");

                    // Indexes the model foreign key. It serves lookups of a model's filters and
                    // the referential check the database makes when a PA_MODEL row is deleted.
                    b.HasIndex(new[] { "ModelId" }, "PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // Integration tables are the one entity here whose ProjectId is a non-nullable long.
            // The other ProjectId columns in this model are nullable, and the relationship
            // declared later for this entity is required.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbIntegrationTable", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Configuration and Log are unbounded text columns. Their content is not
                    // interpreted or validated by the database.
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

                    // LastChangeCommitDate is timestamp with time zone while the other dates of
                    // this entity are without time zone. Comparing it with them in SQL goes
                    // through PostgreSQL's implicit conversion, which applies the session time
                    // zone.
                    b.Property<DateTime?>("LastChangeCommitDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_DATE");

                    // The commit token is capped at 40 characters. A longer token is rejected by
                    // the column type rather than truncated.
                    b.Property<string>("LastChangeCommitToken")
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)")
                        .HasColumnName("ITA_LAST_CHANGE_COMMIT_TOKEN");

                    // LastImportById and the other user columns are nullable. Each one is linked
                    // to PA_USER by its own named constraint in the relationship block below.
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

                    // The row and column limits and the row count are nullable bigints. The
                    // database keeps no relation between NumRows and MaxNumRows, and null and zero
                    // are separate stored states.
                    b.Property<long?>("MaxNumColumns")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_COLUMNS");

                    b.Property<long?>("MaxNumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_MAX_NUM_ROWS");

                    // The name is capped at 440 characters and forms the per-project unique index
                    // below.
                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("ITA_NAME");

                    b.Property<long?>("NumRows")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_NUM_ROWS");

                    // Because ProjectId is non-nullable, an integration table row cannot be
                    // inserted without a project. The NoAction foreign key declared later also
                    // stops a project from being deleted while it still owns one.
                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex(new[] { "LastImportById" }, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_INTEGRATION_TABLE_PROJECT_ID");

                    // Unique per project. Since ProjectId is never null here, only a null Name
                    // escapes the check. Example: two tables named Orders in project 3 conflict,
                    // while Orders in projects 3 and 4 coexist.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // Key/value rows, each optionally scoped to a project. Key is not unique and not
            // indexed here, only ProjectId is, so the same key can be stored more than once,
            // within one project or across projects.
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

                    // A null ProjectId leaves the row unscoped. The optional foreign key declared
                    // later checks only non-null values.
                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_PROJECT_ID");

                    b.Property<int?>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("KVS_TYPE");

                    // Value is unbounded text, and the nullable Type integer beside it is stored
                    // as given without any constraint.
                    b.Property<string>("Value")
                        .HasColumnType("text")
                        .HasColumnName("KVS_VALUE");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "ProjectId" }, "PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

            // Process models in PA_MODEL. The counts of cases, events, event types and attribute
            // types are stored as nullable bigints on the row itself, so they hold whatever values
            // the application last wrote and are not derived by the database.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // Neither ArchivedByUserId nor LastImporterId gets a relationship or an index
                    // in this model. The database therefore does not check that they name existing
                    // users, and deleting a user does not touch them.
                    b.Property<int?>("ArchivedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MOD_ARCHIVED_BY");

                    b.Property<DateTime?>("ArchivedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("MOD_ARCHIVED_DATE");

                    // The model's configuration is kept as one text value. Its structure is not
                    // enforced by the column.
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

                    // Flags is non-nullable with a database default of 0. With
                    // ValueGeneratedOnAdd, EF Core omits the column from an INSERT when the
                    // property holds 0 and lets the default apply, which stores the same 0. Any
                    // other value is sent as given. The filtered unique index below reads this
                    // column.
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

                    // Several property names differ from their columns, for example
                    // NCaseAttributes maps to MOD_NUM_CASE_ATTRIBUTE_TYPES. Raw SQL must use the
                    // column names.
                    b.Property<long?>("NCaseAttributes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_CASE_ATTRIBUTE_TYPES");

                    b.Property<long?>("NCases")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_CASES");

                    b.Property<long?>("NEventAttributes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_EVENT_ATTRIBUTE_TYPES");

                    // NEventTypes is stored in MOD_NUM_ACTIVITIES, not in a column named after the
                    // property.
                    b.Property<long?>("NEventTypes")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_ACTIVITIES");

                    b.Property<long?>("NEvents")
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_NUM_EVENTS");

                    // The name is capped at 440 characters and takes part in the filtered
                    // per-project uniqueness rule below.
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

                    // Per-project unique names, with a filter. The index covers only rows whose
                    // project and name are both set and whose MOD_FLAGS is not 1. Example: two
                    // models named Sales in project 7 with flags 0 and 0 conflict. If one of them
                    // has flags 1, that row lies outside the index and both are accepted.
                    // MOD_FLAGS is non-null, so the <> 1 test is never unknown. The filter is raw
                    // SQL with quoted column names, so renaming a column means editing this text
                    // as well.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("\"MOD_PROJECT_ID\" IS NOT NULL AND \"MOD_NAME\" IS NOT NULL AND \"MOD_FLAGS\" <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // Model attributes are named content rows owned by one model. ModelId, Type, Name,
            // Content and the audit user and date columns are all non-nullable here, so none of
            // them can be omitted on insert.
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

                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("MA_CREATED_BY");

                    // CreatedDate and LastModifiedDate are non-nullable with no database default,
                    // so the application must set them. A value left at default(DateTime) is
                    // written as that minimum date, not replaced by the server.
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

                    // Name is required and capped at 440 characters. It is part of the unique
                    // (Type, ModelId, Name) index below.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("MA_NAME");

                    // Type is a required integer and leads two of the indexes below. Queries that
                    // do not filter on it cannot use those indexes efficiently.
                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("MA_TYPE");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Serves lookups of attributes of one type within one model. Because Type is
                    // the first column, a filter on ModelId alone cannot seek into this index
                    // directly.
                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // One attribute per type and name within a model. Since all three columns are
                    // non-nullable, no row escapes the check. Example: (2, 10, "A") and (3, 10,
                    // "A") coexist, but a second (2, 10, "A") is rejected.
                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    // Indexes ModelId on its own. This serves lookups by model and the cascade
                    // delete from PA_MODEL, neither of which the two Type-led indexes above can
                    // serve as directly.
                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // OAuth token rows belong to one user. The model has no column for a raw token value,
            // only TokenHash, along with client id, scope, username and the creation and expiry
            // times.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OTK_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // ClientId and Username are capped at 440 characters and are not indexed.
                    b.Property<string>("ClientId")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_CLIENT_ID");

                    // CreatedDate and ExpiresDate are timestamp with time zone, unlike most dates
                    // in this model. Values read from them are instants rather than wall-clock
                    // values.
                    b.Property<DateTime>("CreatedDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_CREATED_DATE");

                    b.Property<DateTime>("ExpiresDate")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("OTK_EXPIRES_DATE");

                    // Scope is unbounded text; any structure inside it is left to the application.
                    b.Property<string>("Scope")
                        .HasColumnType("text")
                        .HasColumnName("OTK_SCOPE");

                    // TokenHash is capped at 440 characters and is covered by the unique index
                    // below. Two token rows can therefore never hold the same hash, while several
                    // rows with a null hash are accepted.
                    b.Property<string>("TokenHash")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_TOKEN_HASH");

                    // UserId is a required integer. The cascade relationship declared later
                    // deletes a user's tokens together with the user.
                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("OTK_USER_ID");

                    b.Property<string>("Username")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("OTK_USERNAME");

                    b.HasKey("Id");

                    // Indexing ExpiresDate lets queries find or delete tokens by expiry range
                    // without scanning the table.
                    b.HasIndex(new[] { "ExpiresDate" }, "PA_OAUTH_TOKEN_EXPIRES_DATE");

                    b.HasIndex(new[] { "TokenHash" }, "PA_OAUTH_TOKEN_HASH")
                        .IsUnique();

                    b.HasIndex(new[] { "UserId" }, "PA_OAUTH_TOKEN_USER_ID");

                    b.ToTable("PA_OAUTH_TOKENS", (string)null);
                });

            // Operation status rows hold an operation's name, parameters, message, start and end
            // times, polling time and related ids. Only UserId gets a foreign key below. ModelId,
            // ViewId and SessionId are stored values that the database does not check against
            // other tables.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("OPE_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // AdditionalData, Message, Parameters and RequestId are unbounded text columns
                    // with no structure enforced.
                    b.Property<string>("AdditionalData")
                        .HasColumnType("text")
                        .HasColumnName("OPE_ADDITIONAL_DATA");

                    b.Property<DateTime?>("EndTime")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("OPE_END_TIME");

                    b.Property<int?>("Flags")
                        .HasColumnType("integer")
                        .HasColumnName("OPE_FLAGS");

                    // LastPollingTime is nullable and unindexed, so queries filtering on it scan
                    // the table.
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

                    // SessionId is a nullable uuid with its own index. No relationship ties it to
                    // any table in this model.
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

                    // Indexing StartTime supports range filters and ordering by start time.
                    b.HasIndex(new[] { "StartTime" }, "PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex(new[] { "UserId" }, "PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // Projects form a tree through the nullable ParentId, which refers to PA_PROJECT
            // itself; a null parent is a top-level project. No unique index covers the name, so
            // two projects under the same parent can share a name.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("PRO_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // ConfigurationJson is stored in PRO_CONFIGURATION as plain text, and the
                    // database does not validate it as JSON.
                    b.Property<string>("ConfigurationJson")
                        .HasColumnType("text")
                        .HasColumnName("PRO_CONFIGURATION");

                    b.Property<int?>("CreatedBy")
                        .HasColumnType("integer")
                        .HasColumnName("PRO_CREATED_BY");

                    b.Property<DateTime?>("CreatedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("PRO_CREATED_DATE");

                    // DeletedBy and DeletedDate are ordinary nullable columns on the row.
                    // DeletedBy has a user foreign key and an index like the other audit columns.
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

                    // ParentId is indexed, which serves lookups of a project's children and the
                    // referential check when a parent row is deleted.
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

            // Roles use an int identity Id. The seeded rows below fix Ids 1, 2, 4, 5 and 6, and no
            // role with Id 3 is seeded. Those explicit values are accepted because the column is
            // identity by default.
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

                    // The role name is capped at 255 characters and has no unique index in this
                    // model.
                    b.Property<string>("Name")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("ROL_NAME");

                    b.HasKey("Id");

                    b.ToTable("PA_ROLE", (string)null);

                    // The role permissions and the user role seeded below refer to these roles by
                    // their numeric Ids, so renumbering a role here also requires changing those
                    // rows to keep the required foreign keys satisfied.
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

            // Each row grants one permission number to one role. Permission is a bare integer with
            // no table of its own in this model. Only RoleId is indexed and nothing makes (RoleId,
            // Permission) unique, so granting the same permission twice stores two rows.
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

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // Seeded grants: role 1 receives fifteen permission numbers (1 to 7, 9 to 14,
                    // 16 and 17), role 2 receives 4, role 4 receives 1, 2, 4, 6 and 17, role 5
                    // receives 1, 6 and 17, and role 6 receives 1. Each RoleId used here must
                    // exist among the seeded roles, because the relationship declared later is
                    // required.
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

            // Scripts are stored in PA_SCRIPT. The Name property maps to SCR_TITLE, and the unique
            // (ProjectId, Name) index keeps titles unique within a project, while rows without a
            // project are exempt because NULLs are distinct.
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

                    // Language is a nullable integer with no constraint, so the database accepts
                    // any value.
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

                    // UserId is separate from the creator and modifier columns. It is indexed but
                    // has no foreign key in this model, so it is not checked against PA_USER.
                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SCR_USER_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_SCRIPT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_SCRIPT_PROJECT");

                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique();

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // Script log rows hold start and end times, result, log text, a type and the ids of a
            // script, an operation and a user. Only UserId gets a foreign key below. ScriptId and
            // OperationId are indexed but unchecked, so a log row can still name a script or
            // operation that no longer exists.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptLog", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCL_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    // AdditionalData, Log and Result are unbounded text columns whose content the
                    // database does not interpret.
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

                    // Indexing EndTime supports range queries by completion time. PostgreSQL
                    // B-tree indexes also store nulls, so a filter on EndTime IS NULL can use it
                    // too.
                    b.HasIndex(new[] { "EndTime" }, "PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex(new[] { "OperationId" }, "PA_SCRIPT_LOG_OPERATION_ID");

                    // Composite index with Id descending. A query for one script and type that
                    // lists the newest Ids first can read matching entries from the index already
                    // in order. Example: rows for ScriptId 4 and Type 1 with Ids 10, 11 and 12 sit
                    // in the index as 12, 11, 10 under that key prefix.
                    b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(false, false, true);

                    b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE");

                    // This HasIndex call names the same PA_SCRIPT_LOG_TYPE index as the line
                    // above, so it configures that one index further instead of adding a second.
                    // The listed columns become INCLUDE columns stored in the index entries, and a
                    // query that filters on Type and reads only those columns can be answered from
                    // the index alone.
                    NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE"), new[] { "ScriptId", "StartTime", "EndTime", "Result", "OperationId" });

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // Sessions have a bigint Id as key and a separate uuid SessionId. The user link is
            // nullable, and the session's dates, versions, address and logon name are stored as
            // given.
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

                    // AuthenticationMethod is a nullable integer stored as given; no constraint
                    // ties it to a set of values.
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

                    // SessionId defaults to gen_random_uuid() in the database. Because of
                    // ValueGeneratedOnAdd, EF Core leaves the column out when the property is
                    // Guid.Empty and reads the generated uuid back, while a non-empty Guid set by
                    // code is stored unchanged. The index on SessionId is not unique, so the
                    // database itself does not stop two sessions from sharing a uuid.
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid")
                        .HasDefaultValueSql("gen_random_uuid()")
                        .HasColumnName("SES_SESSION_ID");

                    b.Property<int?>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("SES_USER_ID");

                    // UserIpAddress is plain text, so the database does not check its format.
                    b.Property<string>("UserIpAddress")
                        .HasColumnType("text")
                        .HasColumnName("SES_USER_IP_ADDRESS");

                    // The logon name is capped at 440 characters here, the same limit as LogOnName
                    // in PA_USER. No foreign key or index ties the two columns together.
                    b.Property<string>("UserLogonName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("SES_USER_LOGON_NAME");

                    b.HasKey("Id");

                    // Indexing FinishedDate supports lookups by finish time. Because B-tree
                    // indexes store nulls, queries for rows with no FinishedDate can use it as
                    // well.
                    b.HasIndex(new[] { "FinishedDate" }, "PA_SESSION_FINISHED_DATE");

                    b.HasIndex(new[] { "SessionId" }, "PA_SESSION_SESSION_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // Users live in PA_USER. PA_USER_GROUP refers to this table for both its group and
            // member columns, so groups are user rows too. The creator and modifier columns are
            // required references back into this same table.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasColumnName("USR_ID");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    // BlockedDate and LoginAttemptsCount are nullable with no default, so a new
                    // row holds nulls in both unless code sets them.
                    b.Property<DateTime?>("BlockedDate")
                        .HasColumnType("timestamp without time zone")
                        .HasColumnName("USR_BLOCKED_DATE");

                    // CreatedByUserId and LastModifiedByUserId are required references to PA_USER
                    // itself. An insert must therefore supply an existing user's Id, or its own
                    // explicit Id, as the seeded first user does.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("integer")
                        .HasColumnName("USR_CREATED_BY");

                    // CreatedDate is non-nullable with CURRENT_TIMESTAMP as the database default.
                    // EF Core omits the column when the property holds default(DateTime), so the
                    // transaction start time is stored, converted to the session time zone because
                    // the column has none. Any other value is written as given.
                    b.Property<DateTime>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP")
                        .HasColumnName("USR_CREATED_DATE");

                    b.Property<string>("DefaultDashboard")
                        .HasColumnType("text")
                        .HasColumnName("USR_DEFAULT_DASHBOARD");

                    b.Property<string>("Description")
                        .HasColumnType("text")
                        .HasColumnName("USR_DESCRIPTION");

                    // Email and FullName are unbounded text with no index or uniqueness rule, so
                    // several users may share an email address.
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

                    // LastModifiedDate gets the same default, but only on insert.
                    // ValueGeneratedOnAdd means updates do not refresh it, so code that modifies a
                    // user has to set it explicitly.
                    b.Property<DateTime>("LastModifiedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp without time zone")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP")
                        .HasColumnName("USR_LAST_MODIFIED_DATE");

                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("character varying(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("integer")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    // PasswordHash is nullable and capped at 255 characters. The column stores the
                    // text it is given and performs no hashing of its own.
                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_USER_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_USER_LAST_MODIFIED_BY");

                    // Logon names are unique. NULLs are distinct, so several users with a null
                    // LogOnName are accepted, while a second Administrator is rejected. Comparison
                    // follows the column collation, which under PostgreSQL's usual deterministic
                    // collations is case-sensitive, so Admin and admin count as different names.
                    b.HasIndex(new[] { "LogOnName" }, "PA_USER_UNIQUE_LOGON_NAME")
                        .IsUnique();

                    b.ToTable("PA_USER", (string)null);

                    // The seeded first user has Id 1 and names itself as creator and last
                    // modifier, which satisfies the two required self-references. Its fixed dates
                    // use DateTimeKind.Unspecified, matching the without-time-zone columns. The
                    // hash is stored exactly as written, so changing it here affects a database
                    // only through a migration that carries the change.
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

            // User attribute rows tie a key and value to one required user and, optionally, to a
            // dashboard, a model and a project. Key is indexed but not unique, so the same key can
            // appear more than once for a user.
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

                    // The key is capped at 440 characters and indexed on its own, which serves
                    // lookups by key across all users.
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

                    // UserId is required. The NoAction relationship declared later blocks deleting
                    // a user who still has attribute rows.
                    b.Property<int>("UserId")
                        .HasColumnType("integer")
                        .HasColumnName("UAT_USER_ID");

                    // Value is required, maps to the column UAT_VALUE2 and has a database default
                    // of "3". With ValueGeneratedOnAdd, a null Value is left out of the INSERT and
                    // stored as "3", and any non-null string is sent as given.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("text")
                        .HasDefaultValue("3")
                        .HasColumnName("UAT_VALUE2");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DashboardId" }, "PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    b.HasIndex(new[] { "Key" }, "PA_USER_ATTRIBUTE_KEY");

                    b.HasIndex(new[] { "ModelId" }, "PA_USER_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ATTRIBUTE_PROJECT_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE", (string)null);
                });

            // Membership rows link two users: GroupId and MemberId both refer to PA_USER. Both
            // columns are nullable and no unique index covers the pair, so the same membership can
            // be stored twice. RoleId is a plain column with no foreign key in this model.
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

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

            // Each user role row assigns a role to a user, optionally within a project. All three
            // columns are nullable and indexed separately, and no unique constraint stops the same
            // assignment from being stored again.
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

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // The seeded assignment gives user 1 the role with Id 1, with ProjectId left
                    // null.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            RoleId = 1,
                            UserId = 1
                        });
                });

            // Relationship blocks start here. They reopen entity types already declared above, so
            // every HasOne can name a target type that exists in the model. Constraint names are
            // given explicitly rather than generated.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    // Both audit links use WithMany() with no argument, so DbUser gets no
                    // collection of dashboards. No delete behavior is set, so EF Core's convention
                    // for optional relationships applies: when a user is deleted, EF Core sets the
                    // key to null on dashboards it is tracking that refer to that user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedBy")
                        .HasConstraintName("PA_UI_ELEMENT_CREATED_BY_USER_ID");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedBy")
                        .HasConstraintName("PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID");

                    // The project link is the inverse of DbProject's Dashboards collection, which
                    // is declared in the navigation blocks at the end.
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

                    // Model is the inverse of DbModel's Filters collection, and the link is
                    // optional because ModelId is nullable.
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

                    // A required relationship with NoAction. The database refuses to delete a
                    // project while any integration table still refers to it, and EF Core does not
                    // cascade the delete, so those tables have to be removed or reassigned first.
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
                    // Optional project link with no inverse collection on DbProject; a null
                    // ProjectId is never checked.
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

                    // The project link is the inverse of DbProject's Models collection.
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
                    // NoAction on both user links means a user recorded as creator or last
                    // modifier of any model attribute cannot be deleted while those attribute rows
                    // remain.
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

                    // Deleting a model cascades to its attributes. The database removes every
                    // PA_MODEL_ATTRIBUTE row with that MA_MODEL_ID, and EF Core also deletes the
                    // attributes it is tracking for that model.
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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOAuthToken", b =>
                {
                    // Cascade delete: removing a user also removes that user's OAuth token rows in
                    // the same operation.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .IsRequired()
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("PA_OAUTH_TOKEN_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbOperationStatus", b =>
                {
                    // Optional user link with no inverse collection. Status rows with a null
                    // UserId are allowed.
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

                    // ParentProject and ChildProjects form the project tree. No delete behavior is
                    // set, so the optional-relationship convention applies: when a parent is
                    // deleted, EF Core sets ParentId to null on child projects it is tracking.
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
                    // Required role link with NoAction. A role cannot be deleted while permission
                    // rows still refer to it, and the permissions are not removed automatically.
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

                    // Optional project link with no inverse collection on DbProject, enforced by
                    // the PA_SCRIPT_PROJECT constraint.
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
                    // The user link is the only foreign key on script log rows, and it is
                    // optional.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany()
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SCRIPT_LOG_USER_ID");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbSession", b =>
                {
                    // The user link is the inverse of DbUser's Sessions collection.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Required self-references with NoAction. Deleting a user fails while any
                    // other user row names it as creator or last modifier.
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
                    // The dashboard link is optional but cascades: deleting a dashboard deletes
                    // the user attribute rows that point at it. The model and project links below
                    // set no delete behavior, and the required user link uses NoAction.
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

                    // The user link is the inverse of DbUser's Attributes collection. It is
                    // required, so every attribute row must name an existing user.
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
                    // Group and Member both point at DbUser, with the inverse collections Members
                    // and Groups. Example: a row with GroupId 10 and MemberId 20 appears in user
                    // 10's Members and in user 20's Groups.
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
                    // The project, role and user links are each the inverse of a UserRoles
                    // collection on their principal, and all three are optional.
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

            // The closing blocks declare the principal-side collection navigations named by the
            // WithMany arguments above. Each name here matches one of those arguments.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // DbProject carries four collections: child projects, dashboards, models and user
            // roles, each matching a relationship declared above.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbProject", b =>
                {
                    b.Navigation("ChildProjects");

                    b.Navigation("Dashboards");

                    b.Navigation("Models");

                    b.Navigation("UserRoles");
                });

            // DbRole exposes its permission rows and its user assignments.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbRole", b =>
                {
                    b.Navigation("RolePermissions");

                    b.Navigation("UserRoles");
                });

            // DbUser exposes attributes, groups, members, sessions and user roles. Groups and
            // Members both come from PA_USER_GROUP, seen from the member side and the group side.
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
