/*
 * Changes the CFG_VALUE column of PA_CONFIGURATION from sql_variant to nvarchar(max) on SQL
 * Server, and records the whole EF Core model as it stands afterwards. Up adds a nullable text
 * column, copies every row's value into it as text, drops the old column and gives the new one the
 * old name. Down walks the same four steps back to sql_variant. Each step depends on the column
 * names the previous step left, so the order cannot be shuffled. BuildTargetModel changes nothing
 * in the database; it describes every entity, index, relationship and seed row as the target model
 * of this migration.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <summary>
    /// Binds the migration to the PaContextSqlServer context, so only that context's migration set
    /// picks it up. EF Core orders migrations by their id strings and records each applied id in
    /// its history table. Renaming the id makes a database that already ran this step treat it as
    /// not yet applied.
    /// </summary>
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20260521045152_B-09010-CfgValueToNvarchar")]
    public class B09010CfgValueToNvarchar : Migration
    {
        /// <summary>
        /// Runs when the database is moved forward past this migration. The raw SQL step keeps
        /// suppressTransaction false, so on SQL Server it shares the migration's transaction with
        /// the column operations. A failure during the copy therefore also rolls back the added
        /// column.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The new column is nullable for two reasons: it can be added to a table that already
            // has rows without needing a default, and a NULL in the old column can be copied as
            // NULL. The copy that follows is wrapped in EXEC, so SQL Server resolves CFG_VALUE_NEW
            // only when the statement runs, not when the batch is compiled. Example: a row whose
            // sql_variant holds the int 600 ends up with N'600' here, and a NULL stays NULL.
            migrationBuilder.AddColumn<string>(
                name: "CFG_VALUE_NEW",
                table: "PA_CONFIGURATION",
                type: "nvarchar(max)",
                nullable: true);

            // Convert sql_variant to nvarchar within the new column
            migrationBuilder.Sql(
                @"EXEC(N'UPDATE [PA_CONFIGURATION] SET [CFG_VALUE_NEW] = CAST([CFG_VALUE] AS nvarchar(max))')",
                suppressTransaction: false);

            // Dropping the old column has to follow the copy, because the copy reads from it. It
            // also has to come before the rename, because a table can't hold two columns named
            // CFG_VALUE. From here on the original typed values are gone and only their text form
            // remains.
            migrationBuilder.DropColumn(
                name: "CFG_VALUE",
                table: "PA_CONFIGURATION");

            // Giving the new column the old name keeps the model mapping of Value to CFG_VALUE,
            // declared further down, and any SQL that reads the column pointing at the same name.
            // Only the column's type differs afterwards.
            migrationBuilder.RenameColumn(
                name: "CFG_VALUE_NEW",
                table: "PA_CONFIGURATION",
                newName: "CFG_VALUE");
        }

        /// <summary>
        /// Runs when the database is moved back before this migration, in the reverse order: free
        /// the name, recreate a sql_variant column under it, copy, then drop the text column. Every
        /// restored value holds an nvarchar inside the sql_variant, not the base type it had before
        /// Up ran. A value that was the int 600 comes back as the string '600'.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The rename comes first so that the name CFG_VALUE is free for the sql_variant column
            // added next. The text values stay readable under CFG_VALUE_OLD until the copy has
            // run.
            migrationBuilder.RenameColumn(
                name: "CFG_VALUE",
                table: "PA_CONFIGURATION",
                newName: "CFG_VALUE_OLD");

            // The object CLR type is paired with an explicit sql_variant store type. The column is
            // nullable so it can be added to a populated table, and so rows whose text is NULL
            // copy back as NULL. The copy that follows first converts the text to nvarchar(4000),
            // because a sql_variant holds at most 8016 bytes and cannot take an nvarchar(max)
            // value. Text longer than 4000 characters keeps only its first 4000.
            migrationBuilder.AddColumn<object>(
                name: "CFG_VALUE",
                table: "PA_CONFIGURATION",
                type: "sql_variant",
                nullable: true);

            // Convert nvarchar back to sql_variant
            migrationBuilder.Sql(
                @"EXEC(N'UPDATE [PA_CONFIGURATION] SET [CFG_VALUE] = CONVERT(sql_variant, CONVERT(nvarchar(4000), [CFG_VALUE_OLD]))')",
                suppressTransaction: false);

            // Dropped last because the copy above reads from it. Afterwards the table has the
            // shape it had before Up: a single nullable sql_variant CFG_VALUE.
            migrationBuilder.DropColumn(
                name: "CFG_VALUE_OLD",
                table: "PA_CONFIGURATION");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The collation is case-insensitive and accent-sensitive. Under it, the unique index
            // on USR_LOGON_NAME further down treats 'admin' and 'ADMIN' as the same value, while
            // 'é' and 'e' still differ. The 128 limit is SQL Server's identifier length, and EF
            // Core keeps the names it generates within it.
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "10.0.7")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server IDENTITY the generation strategy for integer keys marked
            // ValueGeneratedOnAdd across the model, starting at 1 and stepping by 1. The
            // per-entity UseIdentityColumn calls below state the same for each Id.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Key-value settings table whose Value column is the one Up converts. Nothing else in
            // this entity changes with the migration.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // An int identity key, where most other entities here use bigint; seed rows
                    // below supply their Ids explicitly.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("CFG_ID");
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // Key is capped at 440 characters, which is 880 bytes in nvarchar and fits SQL
                    // Server's 900-byte index key limit. The same 440 cap recurs on the indexed
                    // name columns throughout this model. Under SQL Server's default settings, an
                    // insert with a longer key fails instead of being cut short.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    // The model side of what Up produces: a string stored as nvarchar(max) under
                    // CFG_VALUE. If this type and the column left by Up disagreed, the next
                    // scaffolded migration would carry an AlterColumn to reconcile them.
                    b.Property<string>("Value")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("CFG_VALUE");

                    b.HasKey("Id");

                    // A plain, non-unique index on CFG_KEY. Lookups by key can seek it, but the
                    // database does not stop two rows from sharing a key.
                    b.HasIndex(new[] { "Key" }, "PA_CONFIGURATION_KEY");

                    b.ToTable("PA_CONFIGURATION");

                    // There are 49 seed rows with Ids 1 through 49, each Value given as a string
                    // now that the column is text. EF Core matches seed rows by Id. A later model
                    // that changes one value, say QueryTimeout from "300" to "600", produces an
                    // UpdateData for that one row, and a removed row produces a DeleteData.
                    // Explicit Ids on an identity key are inserted with IDENTITY_INSERT switched
                    // on. The empty-string values are distinct from NULL.
                    b.HasData(
                        new { Id = 1, Key = "DatabaseBulkCopyTimeout", Value = "600" },
                        new { Id = 2, Key = "DatabaseBulkCopyBatchSize", Value = "5000" },
                        new { Id = 3, Key = "DatabaseAvailabilityMode", Value = "0" },
                        new { Id = 4, Key = "SessionIdleTimeout", Value = "3600" },
                        new { Id = 5, Key = "SessionMaximumDuration", Value = "86400" },
                        new { Id = 6, Key = "DeleteModelsInRecycleBinOnStartup", Value = "0" },
                        new { Id = 7, Key = "SandboxDatabaseConnectionString", Value = "" },
                        new { Id = 8, Key = "SandboxDatabaseBulkCopyTimeout", Value = "600" },
                        new { Id = 9, Key = "SandboxDatabaseBulkCopyBatchSize", Value = "5000" },
                        new { Id = 10, Key = "StartupModelLoadingMaxParallelism", Value = "2" },
                        new { Id = 11, Key = "AllowExternalDatasources", Value = "true" },
                        new { Id = 12, Key = "ServiceProviderLocation", Value = "" },
                        new { Id = 13, Key = "SAMLMetadataUrl", Value = "" },
                        new { Id = 14, Key = "SAMLUserIdAttribute", Value = "" },
                        new { Id = 15, Key = "SAMLEncryptionCertificate", Value = "" },
                        new { Id = 16, Key = "SAMLSigningCertificate", Value = "" },
                        new { Id = 17, Key = "DefaultUiLanguage", Value = "" },
                        new { Id = 18, Key = "NumberOfParallelModelReaders", Value = "4" },
                        new { Id = 19, Key = "AllowNonTemporaryETLTargetTable", Value = "false" },
                        new { Id = 20, Key = "AuthenticationMethod", Value = "1" },
                        new { Id = 21, Key = "LDAPConnectionString", Value = "" },
                        new { Id = 22, Key = "LDAPUserFilter", Value = "" },
                        new { Id = 23, Key = "LDAPUserSearchBase", Value = "" },
                        new { Id = 24, Key = "LDAPUserIdAttributeName", Value = "" },
                        new { Id = 25, Key = "LDAPServerUserName", Value = "" },
                        new { Id = 26, Key = "LDAPServerPassword", Value = "" },
                        new { Id = 27, Key = "SmtpServer", Value = "" },
                        new { Id = 28, Key = "SmtpPort", Value = "25" },
                        new { Id = 29, Key = "SmtpAuthenticationUsername", Value = "" },
                        new { Id = 30, Key = "SmtpAuthenticationPassword", Value = "" },
                        new { Id = 31, Key = "SmtpEnableSSL", Value = "false" },
                        new { Id = 32, Key = "SmtpFromAddress", Value = "" },
                        new { Id = 33, Key = "RedshiftConnectionString", Value = "" },
                        new { Id = 34, Key = "SqlServerConnectionString", Value = "" },
                        new { Id = 35, Key = "SnowflakeConnectionString", Value = "" },
                        new { Id = 36, Key = "QueryTimeout", Value = "300" },
                        new { Id = 37, Key = "DefaultDataSource", Value = "Snowflake" },
                        new { Id = 38, Key = "OpenAIAPIKey", Value = "" },
                        new { Id = 39, Key = "OpenAIDefaultModelName", Value = "" },
                        new { Id = 40, Key = "CacheOnlyPrimaryKeysForFilters", Value = "0" },
                        new { Id = 41, Key = "DatabaseVersion", Value = "106" },
                        new { Id = 42, Key = "InitializationScriptDatabaseVersion", Value = "106" },
                        new { Id = 43, Key = "MinimumDatabaseVersion", Value = "106" },
                        new { Id = 44, Key = "DefaultColorPalette", Value = "" },
                        new { Id = 45, Key = "ExternalOAuthServerConfiguration", Value = "" },
                        new { Id = 46, Key = "BuiltInOAuthServerConfiguration", Value = "" },
                        new { Id = 47, Key = "McpServerConfiguration", Value = "" },
                        new { Id = 48, Key = "AIAgentDefaultModelName", Value = "" },
                        new { Id = 49, Key = "ContentTranslations", Value = "" });
                });

            // Maps to PA_UI_ELEMENT, not a table named after the entity, so raw SQL has to use the
            // UIE_ column names. Every column apart from Id is nullable, ProjectId and Type
            // included.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");
                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    b.HasIndex(new[] { "CreatedBy" }, "PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedBy" }, "PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex(new[] { "Type" }, "PA_UI_ELEMENT_TYPE");

                    // Unique only among rows where both UIE_PROJECT_ID and UIE_NAME are set. A SQL
                    // Server unique index counts NULLs as equal, so without the filter a project
                    // could hold only one unnamed element. With it, two rows (5, 'Sales') clash,
                    // while any number of rows with a NULL project or a NULL name are allowed.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[UIE_PROJECT_ID] IS NOT NULL AND [UIE_NAME] IS NOT NULL");

                    b.ToTable("PA_UI_ELEMENT");
                });

            // Maps to PA_VIEW with VIE_ columns. Property and column names differ in places, for
            // example RulesJson maps to VIE_CONFIGURATION, so hand-written SQL must use the column
            // names.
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

                    // Nullable link to PA_MODEL. The relationship further down gives DbModel a
                    // Filters collection over this column.
                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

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

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_VIEW_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_VIEW_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ModelId" }, "PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW");
                });

            // Unlike most entities here, this one has a non-nullable bigint ProjectId, so every
            // row belongs to exactly one project.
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

                    b.Property<long>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("ITA_PROJECT_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedById" }, "PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex(new[] { "LastImportById" }, "PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_INTEGRATION_TABLE_PROJECT_ID");

                    // Unique name per project, filtered only on ITA_NAME being non-null, because
                    // ITA_PROJECT_ID can never be NULL. Two tables named 'Orders' in project 7
                    // clash, while the same name in project 8 is accepted.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE");
                });

            // Generic key/value rows, optionally scoped to a project. Its value column is already
            // nvarchar(max). Only its project column is indexed, not its key.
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

                    b.HasIndex(new[] { "ProjectId" }, "PA_KEY_VALUE_STORE_PROJECT_ID");

                    b.ToTable("PA_KEY_VALUE_STORE");
                });

            // Maps to PA_MODEL. The N-prefixed count properties map to MOD_NUM_ columns whose
            // names don't match one to one; NEventTypes, for instance, maps to MOD_NUM_ACTIVITIES.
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

                    // MOD_FLAGS is non-nullable with a database default of 0. Because it is marked
                    // ValueGeneratedOnAdd, EF Core leaves the column out of an INSERT when the
                    // property holds the CLR default 0 and lets the database supply 0. A non-zero
                    // value is sent as given. The unique name index below reads this column.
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

                    b.HasIndex(new[] { "CreatorId" }, "PA_MODEL_CREATED_BY");

                    b.HasIndex(new[] { "LastModifierId" }, "PA_MODEL_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_MODEL_PROJECT_ID");

                    // Unique name per project among rows that have a project, a name and a
                    // MOD_FLAGS other than 1. Example: in project 5, a 'Sales' row with flags 1
                    // and another with flags 0 can coexist. A second 'Sales' row with flags 0 or 2
                    // is rejected. Rows with flags 1 never take part in the name check.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

                    b.ToTable("PA_MODEL");
                });

            // Most columns here are required. Content and Name are IsRequired, and the user, date,
            // model and type properties are non-nullable value types, so the database rejects rows
            // missing any of them. Description is the one optional value.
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

                    // Composite index led by MA_TYPE, so a search by type, or by type and model,
                    // can seek it.
                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Enforces one name per (type, model) pair. No filter is needed because all
                    // three columns are non-null. Example: (2, 10, 'Region') twice is rejected,
                    // but (3, 10, 'Region') is allowed because the type differs.
                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    // A separate index on MA_MODEL_ID alone. The two composite indexes above lead
                    // with MA_TYPE, so neither can be sought by model id by itself.
                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE");
                });

            // Rows recording operations with start, end and last polling times. Only UserId has a
            // declared relationship. SessionId, ModelId and ViewId are plain columns with no
            // foreign key in this model, so the database checks them against no table.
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

                    b.HasIndex(new[] { "SessionId" }, "PA_OPERATION_STATUS_SESSION_ID");

                    b.HasIndex(new[] { "StartTime" }, "PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex(new[] { "UserId" }, "PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS");
                });

            // Projects form a tree through ParentId and carry DeletedBy and DeletedDate columns
            // beside the usual created and modified fields.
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

                    // Nullable, so a project with no parent is a root. The self-referencing
                    // relationship further down turns this column into ParentProject and
                    // ChildProjects.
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

            // Roles are a small table with an int identity key. Names are capped at 255 characters
            // and are not indexed.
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

                    // Six seed roles with Ids 1 to 6, listed out of numeric order. EF Core matches
                    // seed rows by Id, so the order of this list has no effect on the data. The
                    // Flags values are stored as given.
                    b.HasData(
                        new { Id = 1, Flags = 3, Name = "Administrator" },
                        new { Id = 2, Flags = 1, Name = "ModelCreator" },
                        new { Id = 4, Flags = 2, Name = "Designer" },
                        new { Id = 5, Flags = 2, Name = "Analyzer" },
                        new { Id = 6, Flags = 2, Name = "Viewer" },
                        new { Id = 3, Flags = 1, Name = "RunScripts" });
                });

            // Links a role to a permission number. Permission is a bare int with no table behind
            // it in this model, so the database accepts any integer.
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

                    b.HasIndex(new[] { "RoleId" }, "PA_ROLE_PERMISSION_ROLE_ID");

                    b.ToTable("PA_ROLE_PERMISSION");

                    // Seeds 26 rows. Role 1 gets 15 permissions (1 to 17 except 8 and 15), role 4
                    // gets five (1, 2, 4, 6, 17) and role 5 gets three (1, 6, 17). Roles 2, 6 and
                    // 3 get one each (4, 1 and 15). Permission 8 appears in no row. Row Ids must
                    // stay stable, because EF Core compares seed rows by Id when it generates the
                    // next migration.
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

            // Scripts optionally belong to a project, and the Name property maps to SCR_TITLE.
            // UserId is a separate indexed column next to CreatedById, with no relationship
            // declared for it.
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

                    b.HasIndex(new[] { "CreatedById" }, "PA_SCRIPT_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedById" }, "PA_SCRIPT_LAST_MODIFIED_BY");

                    b.HasIndex(new[] { "ProjectId" }, "PA_SCRIPT_PROJECT");

                    // Same pattern as the dashboard index: titles are unique per project, counting
                    // only rows where both project and title are set. Scripts with no project may
                    // share any title.
                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[SCR_PROJECT_ID] IS NOT NULL AND [SCR_TITLE] IS NOT NULL");

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT");
                });

            // Run records for scripts. ScriptId and OperationId are indexed but have no declared
            // relationship here, so the database does not tie a log row to an existing script or
            // operation. UserId is the only foreign key.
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

                    b.HasIndex(new[] { "EndTime" }, "PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex(new[] { "OperationId" }, "PA_SCRIPT_LOG_OPERATION_ID");

                    // Orders rows by script, then type, then Id descending. Id is an ascending
                    // identity, so reading this index for one script and type returns the most
                    // recently inserted logs first without a sort.
                    b.HasIndex(new[] { "ScriptId", "Type", "Id" }, "PA_SCRIPT_LOG_SCRIPT_TYPE_ID")
                        .IsDescending(false, false, true);

                    // Declares the index on SCL_TYPE; the next statement refers to the same index
                    // again by name.
                    b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE");

                    // Calling HasIndex with the same property and name returns the index declared
                    // just above rather than a second one, and this adds INCLUDE columns to it.
                    // The database ends up with one index on SCL_TYPE whose leaf rows also carry
                    // script id, start and end time, result and operation id. A query that filters
                    // by type and reads only those columns need not touch the table.
                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "Type" }, "PA_SCRIPT_LOG_TYPE"), "ScriptId", "StartTime", "EndTime", "Result", "OperationId");

                    b.HasIndex(new[] { "UserId" }, "PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG");
                });

            // Sessions per user with creation, last access and finish times. SessionId is a
            // uniqueidentifier separate from the bigint key, and its index is not unique.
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

                    // When a new session's SessionId is left as Guid.Empty, EF Core omits the
                    // column and the database fills it with NEWID(). A non-empty Guid is inserted
                    // as given.
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier")
                        .HasColumnName("SES_SESSION_ID")
                        .HasDefaultValueSql("NEWID()");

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

                    b.HasIndex(new[] { "SessionId" }, "PA_SESSION_SESSION_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION");
                });

            // Users carry their own audit links: CreatedByUserId and LastModifiedByUserId are
            // required and point back at PA_USER itself.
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

                    // Required and defaulted to GETDATE(). An insert that leaves CreatedDate at
                    // default(DateTime) gets the server's current local time. The seed row below
                    // supplies its own value, so the default doesn't apply to it. LastModifiedDate
                    // further down follows the same rule.
                    b.Property<DateTime>("CreatedDate")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("datetime")
                        .HasColumnName("USR_CREATED_DATE")
                        .HasDefaultValueSql("GETDATE()");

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
                        .HasColumnName("USR_LAST_MODIFIED_DATE")
                        .HasDefaultValueSql("GETDATE()");

                    b.Property<string>("LogOnName")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("USR_LOGON_NAME");

                    b.Property<int?>("LoginAttemptsCount")
                        .HasColumnType("int")
                        .HasColumnName("USR_LOGIN_ATTEMPTS_COUNT");

                    b.Property<string>("PasswordHash")
                        .HasMaxLength(255)
                        .HasColumnType("nvarchar(255)")
                        .HasColumnName("USR_PASSWORD_HASH");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "CreatedByUserId" }, "PA_USER_CREATED_BY");

                    b.HasIndex(new[] { "LastModifiedByUserId" }, "PA_USER_LAST_MODIFIED_BY");

                    // Logon names are unique, but rows whose name is NULL are left out, so more
                    // than one user may lack a logon name. Under the database collation the check
                    // is case-insensitive, so 'Administrator' and 'administrator' clash.
                    b.HasIndex(new[] { "LogOnName" }, "PA_USER_UNIQUE_LOGON_NAME")
                        .IsUnique()
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER");

                    // One seed user, Id 1, which records itself as both creator and last modifier.
                    // That satisfies the required self-references declared further down from the
                    // very first row. EF Core compares the fixed timestamps and stored hash like
                    // any other seed value, so changing them yields an UpdateData in the next
                    // migration.
                    b.HasData(
                        new { Id = 1, CreatedByUserId = 1, CreatedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), LastModifiedByUserId = 1, LastModifiedDate = new DateTime(2000, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), LogOnName = "Administrator", PasswordHash = "JoqYnjEaPhamr6jntlqXbuOE5V5TbFOCprROfoQgOXie3wsOXNwpGyPF4ZihbNwj" });
                });

            // Per-user attributes that may also point at a dashboard, a model or a project. This
            // migration leaves PA_USER_ATTRIBUTE as it was.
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

                    // Declared by its column name without HasColumnName, so the property and the
                    // column are both UAT_VALUE. It keeps the sql_variant type that
                    // PA_CONFIGURATION's value column gives up in Up.
                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    // Also named directly after its column; it is nvarchar(max) and nullable.
                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

                    // Value is stored in UAT_VALUE2, not UAT_VALUE. It is required and has a
                    // database default of "3". An insert where Value is null leaves the column
                    // out, and the database writes "3"; any non-null string is stored as given.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("nvarchar(max)")
                        .HasDefaultValue("3")
                        .HasColumnName("UAT_VALUE2");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DashboardId" }, "PA_USER_ATTRIBUTE_DASHBOARD_ID");

                    b.HasIndex(new[] { "Key" }, "PA_USER_ATTRIBUTE_KEY");

                    b.HasIndex(new[] { "ModelId" }, "PA_USER_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ATTRIBUTE_PROJECT_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ATTRIBUTE_USER_ID");

                    b.ToTable("PA_USER_ATTRIBUTE");
                });

            // Membership rows in which both GroupId and MemberId refer to PA_USER, so a group is
            // itself a user row. RoleId is a column with no relationship declared for it.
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

                    b.Property<int?>("RoleId")
                        .HasColumnType("int")
                        .HasColumnName("USG_ROLE_ID");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "GroupId" }, "PA_USER_GROUP_GROUP_ID");

                    b.HasIndex(new[] { "MemberId" }, "PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP");
                });

            // Assigns a role to a user, optionally within a project; all three links are nullable.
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

                    b.HasIndex(new[] { "ProjectId" }, "PA_USER_ROLE_PROJECT_ID");

                    b.HasIndex(new[] { "RoleId" }, "PA_USER_ROLE_ROLE_ID");

                    b.HasIndex(new[] { "UserId" }, "PA_USER_ROLE_USER_ID");

                    b.ToTable("PA_USER_ROLE");

                    // Seeds two assignments for user 1, roles 1 and 3, each with no project.
                    b.HasData(
                        new { Id = 1, RoleId = 1, UserId = 1 },
                        new { Id = 2, RoleId = 3, UserId = 1 });
                });

            // Relationships start here, after every entity's columns are declared. None of the
            // three dashboard links sets OnDelete, so EF Core uses ClientSetNull for these
            // optional keys: it nulls the key only on dependents it has loaded. In the database
            // the constraint takes no action, so deleting a user or project that dashboards still
            // reference fails.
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

                    // WithMany("Dashboards") pairs this link with the Dashboards collection
                    // declared on DbProject at the end of the method.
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

                    // Filters attach to models through VIE_MODEL_ID; the inverse Filters
                    // collection is declared on DbModel at the end.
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

                    // The one required project link here. Under NoAction, deleting a project that
                    // still has integration tables fails in the database with a foreign key error,
                    // and EF Core does not remove those tables first.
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
                    // Optional project link with no OnDelete set, so deleting a project that
                    // key-value rows still reference fails in the database.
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
                    // Required creator and modifier links under NoAction. Every attribute must
                    // name an existing user, and a user still named on an attribute can't be
                    // deleted.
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

                    // Cascade: deleting a PA_MODEL row makes the database delete all of that
                    // model's PA_MODEL_ATTRIBUTE rows in the same statement.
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

                    // Self-reference from child to parent project. Deleting a project that has
                    // children fails in the database, because the constraint takes no action and
                    // EF Core sets ParentId to null only on children it has loaded.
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
                    // Required link from a permission row to its role, under the constraint name
                    // PA_PA_ROLE_PERMISSION_ROLE, which raw SQL that drops or rebuilds the
                    // constraint must quote exactly. With NoAction, a role that has permission
                    // rows can't be deleted until those rows are removed.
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
                    // WithMany("Sessions") gives DbUser its Sessions collection. UserId is
                    // nullable, so a session row may have no user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // Both audit links are required and NoAction, so a user who created or last
                    // modified another user row can't be deleted while that row still names them.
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
                    // Cascade from dashboard: deleting a PA_UI_ELEMENT row removes its user
                    // attributes in the database. The model and project links below set no
                    // OnDelete, so attribute rows block deletion of a model or project they
                    // reference.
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

                    // Required and NoAction: every attribute belongs to a user, and a user that
                    // has attributes can't be deleted until they are removed.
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
                    // Both ends point at PA_USER. Group pairs with the user's Members collection
                    // and Member with its Groups collection, so one user row can sit on either
                    // side of a membership.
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
                    // Each of these three links pairs with a UserRoles collection, on DbProject,
                    // DbRole and DbUser respectively.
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

            // The remaining blocks only list the collection navigations on the principal side of
            // relationships configured above; they add no columns or constraints.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // DbProject exposes four collections: child projects through ParentId, and dashboards,
            // models and user roles through their ProjectId columns. Integration tables, scripts
            // and key-value rows also point at projects but have no collection here.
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

            // DbUser ends with five collections. Members and Groups both come from PA_USER_GROUP,
            // seen from the group side and the member side respectively.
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
