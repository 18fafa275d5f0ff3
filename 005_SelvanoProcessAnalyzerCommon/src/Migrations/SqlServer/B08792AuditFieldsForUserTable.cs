/*
 * Adds created-by, created-date, last-modified-by and last-modified-date columns to PA_USER on SQL
 * Server, and Down removes them again. Up has to run its steps in this order. The columns are
 * added as nullable, an UPDATE fills them for existing rows, and raw SQL then makes them NOT NULL
 * with default constraints. Only after that are the indexes and the foreign keys back to USR_ID
 * created, because SQL Server will not change the nullability of a column that an index or key
 * depends on. BuildTargetModel describes the whole context model as it stands after this
 * migration, and EF Core compares against it when the next migration is created.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <summary>
    /// DbContext binds this migration to PaContextSqlServer, so the EF tools pick it up only for
    /// that context. The Migration id places it in order among the other migrations. The id is also
    /// written to the migrations history table once Up succeeds, which is how EF knows the
    /// migration has already been applied. If the id is changed after a database has run this
    /// migration, EF will see it as a new, unapplied migration and try to add the same columns a
    /// second time.
    /// </summary>
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20250903112341_B-08792-AuditFieldsForUserTable")]
    public class B08792AuditFieldsForUserTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column starts out nullable because PA_USER may already hold rows. SQL Server
            // rejects adding a NOT NULL column with no default to a table that has rows, so the
            // value is filled in first and the constraint is tightened later in this method. The
            // int type matches USR_ID, which the foreign key at the end of Up needs, since both
            // sides of a key must have the same type.
            migrationBuilder.AddColumn<int>(
                name: "USR_CREATED_BY",
                table: "PA_USER",
                type: "int",
                nullable: true);

            // Nullable for the same reason as USR_CREATED_BY. The type is datetime rather than
            // datetime2, which matches the other audit date columns in the target model and the
            // HasColumnType("datetime") that BuildTargetModel gives CreatedDate.
            migrationBuilder.AddColumn<DateTime>(
                name: "USR_CREATED_DATE",
                table: "PA_USER",
                type: "datetime",
                nullable: true);

            // Same shape as USR_CREATED_BY: an int so it can reference USR_ID, and nullable until
            // the backfill below has given every existing row a value.
            migrationBuilder.AddColumn<int>(
                name: "USR_LAST_MODIFIED_BY",
                table: "PA_USER",
                type: "int",
                nullable: true);

            // Last of the four new columns. Like the others it stays nullable until the UPDATE and
            // ALTER COLUMN steps further down run.
            migrationBuilder.AddColumn<DateTime>(
                name: "USR_LAST_MODIFIED_DATE",
                table: "PA_USER",
                type: "datetime",
                nullable: true);

            // Backfills every existing row with no WHERE clause, so each user is recorded as
            // having created and last modified itself. For example, the row with USR_ID 7 gets
            // USR_CREATED_BY 7 and USR_LAST_MODIFIED_BY 7, which already satisfies the
            // self-referencing foreign keys added at the end. GETDATE() is evaluated once for the
            // statement, so all rows get the same timestamp. EXEC compiles the UPDATE only when it
            // runs, which lets it name columns that the AddColumn steps just created within the
            // same script.
            migrationBuilder.Sql(@"EXEC(N'update PA_USER set 
  USR_CREATED_BY=USR_ID, 
  USR_LAST_MODIFIED_BY=USR_ID, 
  USR_CREATED_DATE=GETDATE(), 
  USR_LAST_MODIFIED_DATE=GETDATE();')");

            // Each of the four columns goes through the same three steps in order: fill any
            // remaining NULLs, switch the column to NOT NULL, then attach a default. ALTER COLUMN
            // ... NOT NULL fails if even one NULL is left, so the fill has to come first. After
            // the full-table UPDATE above, this statement only matters for rows that still hold
            // NULL when it runs.
            migrationBuilder.Sql("EXEC(N'UPDATE [PA_USER] SET [USR_LAST_MODIFIED_DATE] = GETDATE() WHERE [USR_LAST_MODIFIED_DATE] IS NULL')");
            // Raw ALTER COLUMN changes the column to NOT NULL without changing its type. It must
            // run before the CreateIndex and AddForeignKey calls below, because SQL Server refuses
            // to alter a column that an index or foreign key depends on. Moving those calls above
            // this block would make the migration fail.
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ALTER COLUMN [USR_LAST_MODIFIED_DATE] datetime NOT NULL");
            // ADD DEFAULT without a CONSTRAINT name makes SQL Server create a default constraint
            // with a system-generated name. Any later script that has to drop or replace this
            // default must first look up that name in sys.default_constraints. An INSERT that
            // leaves out USR_LAST_MODIFIED_DATE gets the server's current time, which matches
            // HasDefaultValueSql("GETDATE()") on LastModifiedDate in the target model.
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ADD DEFAULT (GETDATE()) FOR [USR_LAST_MODIFIED_DATE]");
            // Rows that are still NULL here get 0 as their last-modified-by value before the
            // column becomes NOT NULL. The same fill, alter, default sequence then repeats for the
            // remaining columns.
            migrationBuilder.Sql("EXEC(N'UPDATE [PA_USER] SET [USR_LAST_MODIFIED_BY] = 0 WHERE [USR_LAST_MODIFIED_BY] IS NULL')");
            // The NOT NULL change for USR_LAST_MODIFIED_BY. It has to follow the fill above and
            // come before the index on this column is created.
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ALTER COLUMN [USR_LAST_MODIFIED_BY] int NOT NULL");
            // This is also an unnamed, system-named default constraint, so it can only be dropped
            // by looking up its generated name.
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ADD DEFAULT 0 FOR [USR_LAST_MODIFIED_BY]");
            // The same sequence for USR_CREATED_DATE: fill NULLs with the current server time,
            // make the column NOT NULL, then default it to GETDATE() for future inserts.
            migrationBuilder.Sql("EXEC(N'UPDATE [PA_USER] SET [USR_CREATED_DATE] = GETDATE() WHERE [USR_CREATED_DATE] IS NULL')");
            // Runs after the fill above and before any index exists on the column, for the same
            // reason as the earlier ALTER COLUMN statements.
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ALTER COLUMN [USR_CREATED_DATE] datetime NOT NULL");
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ADD DEFAULT (GETDATE()) FOR [USR_CREATED_DATE]");
            // The last column, USR_CREATED_BY, follows the pattern used for USR_LAST_MODIFIED_BY:
            // NULLs become 0, the column becomes NOT NULL, and a system-named default of 0 is
            // attached.
            migrationBuilder.Sql("EXEC(N'UPDATE [PA_USER] SET [USR_CREATED_BY] = 0 WHERE [USR_CREATED_BY] IS NULL')");
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ALTER COLUMN [USR_CREATED_BY] int NOT NULL");
            migrationBuilder.Sql("ALTER TABLE [PA_USER] ADD DEFAULT 0 FOR [USR_CREATED_BY]");

            // The indexes are created only now, after all four ALTER COLUMN statements, because
            // SQL Server will not alter a column that an indexed key uses. They give lookups by
            // creator or modifier (for example, all users whose USR_CREATED_BY is 7) something to
            // seek on. They also serve the reference check made when a PA_USER row that others
            // point to is deleted.
            migrationBuilder.CreateIndex(
                name: "PA_USER_CREATED_BY",
                table: "PA_USER",
                column: "USR_CREATED_BY");

            // The companion index on USR_LAST_MODIFIED_BY. Its name matches
            // HasDatabaseName("PA_USER_LAST_MODIFIED_BY") in the target model, so the next model
            // comparison finds the index already in place.
            migrationBuilder.CreateIndex(
                name: "PA_USER_LAST_MODIFIED_BY",
                table: "PA_USER",
                column: "USR_LAST_MODIFIED_BY");

            // The foreign key points PA_USER back at itself. It is added last so that SQL Server
            // checks it against rows that have already been backfilled. Because the UPDATE made
            // each row reference its own USR_ID, every existing row passes that check. The
            // constraint name is the same string as the index above, and both names match the
            // HasConstraintName and HasDatabaseName values in the target model.
            migrationBuilder.AddForeignKey(
                name: "PA_USER_CREATED_BY",
                table: "PA_USER",
                column: "USR_CREATED_BY",
                principalTable: "PA_USER",
                principalColumn: "USR_ID");

            // The second self-reference, for USR_LAST_MODIFIED_BY. It is checked against the same
            // backfilled values as the first, so existing rows pass here too.
            migrationBuilder.AddForeignKey(
                name: "PA_USER_LAST_MODIFIED_BY",
                table: "PA_USER",
                column: "USR_LAST_MODIFIED_BY",
                principalTable: "PA_USER",
                principalColumn: "USR_ID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse dependency order: foreign keys first, then indexes, then
            // columns. SQL Server refuses to drop a column while a constraint or index still uses
            // it, so running these operations in any other order fails.
            migrationBuilder.DropForeignKey(
                name: "PA_USER_CREATED_BY",
                table: "PA_USER");

            // Drops the second self-referencing key so that nothing still depends on
            // USR_LAST_MODIFIED_BY when that column is dropped below.
            migrationBuilder.DropForeignKey(
                name: "PA_USER_LAST_MODIFIED_BY",
                table: "PA_USER");

            // The indexes are dropped after the foreign keys and before the columns they cover,
            // because a column that is still indexed cannot be dropped.
            migrationBuilder.DropIndex(
                name: "PA_USER_CREATED_BY",
                table: "PA_USER");

            // Removes the last index that depends on the audit columns. After this, all four
            // columns can be dropped.
            migrationBuilder.DropIndex(
                name: "PA_USER_LAST_MODIFIED_BY",
                table: "PA_USER");

            // EF Core's SQL Server provider drops a column's default constraint before dropping
            // the column itself. That covers the system-named defaults that Up created with raw
            // SQL, so Down does not need their generated names. The audit values stored in these
            // columns are lost once Down runs.
            migrationBuilder.DropColumn(
                name: "USR_CREATED_BY",
                table: "PA_USER");

            // Drops USR_CREATED_DATE together with its GETDATE() default.
            migrationBuilder.DropColumn(
                name: "USR_CREATED_DATE",
                table: "PA_USER");

            // Drops USR_LAST_MODIFIED_BY. This only succeeds because the key and index on it were
            // removed above.
            migrationBuilder.DropColumn(
                name: "USR_LAST_MODIFIED_BY",
                table: "PA_USER");

            // The last of the four columns. After this, PA_USER has the same columns it had before
            // Up.
            migrationBuilder.DropColumn(
                name: "USR_LAST_MODIFIED_DATE",
                table: "PA_USER");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "8.0.19")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            // Makes SQL Server IDENTITY the default way integer keys get their values in this
            // model. The database then assigns key values on insert, and EF reads them back
            // afterwards.
            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            // Configuration entries stored as key and value pairs in PA_CONFIGURATION. The entity
            // is named by its full type name as a string rather than by a CLR type, so this model
            // description does not depend on the entity classes as they exist now.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    // An int identity key. The seed rows below still give explicit values, because
                    // HasData requires key values even on identity columns.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("CFG_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    // nvarchar(440) takes at most 880 bytes, which keeps the PA_CONFIGURATION_KEY
                    // index key under SQL Server's 900-byte limit for clustered index keys. The
                    // same 440 length is used for the indexed name and key columns throughout this
                    // model.
                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    // sql_variant lets a single column hold values of different base SQL types.
                    // The property is typed as object, so what a reader gets back depends on what
                    // was stored.
                    b.Property<object>("ObjectValue")
                        .HasColumnType("sql_variant")
                        .HasColumnName("CFG_VALUE");

                    b.HasKey("Id");

                    // The index on Key is not unique, so nothing in this model stops two
                    // configuration rows from sharing the same key.
                    b.HasIndex("Key")
                        .HasDatabaseName("PA_CONFIGURATION_KEY");

                    // A null schema maps the table to the connection's default schema.
                    b.ToTable("PA_CONFIGURATION", (string)null);

                    // The 43 rows have ids 1 to 43. EF compares these values against the next
                    // model: a changed value produces an UpdateData step and a new id produces an
                    // InsertData step. The ObjectValue strings include the single quotes as part
                    // of the text, so "'600'" is five characters long rather than three, and "''"
                    // is two quote characters rather than an empty string.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            Key = "DatabaseBulkCopyTimeout",
                            ObjectValue = "'600'"
                        },
                        new
                        {
                            Id = 2,
                            Key = "DatabaseBulkCopyBatchSize",
                            ObjectValue = "'5000'"
                        },
                        new
                        {
                            Id = 3,
                            Key = "DatabaseAvailabilityMode",
                            ObjectValue = "'0'"
                        },
                        new
                        {
                            Id = 4,
                            Key = "SessionIdleTimeout",
                            ObjectValue = "'3600'"
                        },
                        new
                        {
                            Id = 5,
                            Key = "SessionMaximumDuration",
                            ObjectValue = "'86400'"
                        },
                        new
                        {
                            Id = 6,
                            Key = "DeleteModelsInRecycleBinOnStartup",
                            ObjectValue = "'0'"
                        },
                        new
                        {
                            Id = 7,
                            Key = "SandboxDatabaseConnectionString",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 8,
                            Key = "SandboxDatabaseBulkCopyTimeout",
                            ObjectValue = "'600'"
                        },
                        new
                        {
                            Id = 9,
                            Key = "SandboxDatabaseBulkCopyBatchSize",
                            ObjectValue = "'5000'"
                        },
                        new
                        {
                            Id = 10,
                            Key = "StartupModelLoadingMaxParallelism",
                            ObjectValue = "'2'"
                        },
                        new
                        {
                            Id = 11,
                            Key = "AllowExternalDatasources",
                            ObjectValue = "'true'"
                        },
                        new
                        {
                            Id = 12,
                            Key = "ServiceProviderLocation",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 13,
                            Key = "SAMLMetadataUrl",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 14,
                            Key = "SAMLUserIdAttribute",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 15,
                            Key = "SAMLEncryptionCertificate",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 16,
                            Key = "SAMLSigningCertificate",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 17,
                            Key = "DefaultUiLanguage",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 18,
                            Key = "NumberOfParallelModelReaders",
                            ObjectValue = "'4'"
                        },
                        new
                        {
                            Id = 19,
                            Key = "AllowNonTemporaryETLTargetTable",
                            ObjectValue = "'false'"
                        },
                        new
                        {
                            Id = 20,
                            Key = "AuthenticationMethod",
                            ObjectValue = "'1'"
                        },
                        new
                        {
                            Id = 21,
                            Key = "LDAPConnectionString",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 22,
                            Key = "LDAPUserFilter",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 23,
                            Key = "LDAPUserSearchBase",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 24,
                            Key = "LDAPUserIdAttributeName",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 25,
                            Key = "LDAPServerUserName",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 26,
                            Key = "LDAPServerPassword",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 27,
                            Key = "SmtpServer",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 28,
                            Key = "SmtpPort",
                            ObjectValue = "'25'"
                        },
                        new
                        {
                            Id = 29,
                            Key = "SmtpAuthenticationUsername",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 30,
                            Key = "SmtpAuthenticationPassword",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 31,
                            Key = "SmtpEnableSSL",
                            ObjectValue = "'false'"
                        },
                        new
                        {
                            Id = 32,
                            Key = "SmtpFromAddress",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 33,
                            Key = "RedshiftConnectionString",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 34,
                            Key = "SqlServerConnectionString",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 35,
                            Key = "SnowflakeConnectionString",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 36,
                            Key = "QueryTimeout",
                            ObjectValue = "'300'"
                        },
                        new
                        {
                            Id = 37,
                            Key = "DefaultDataSource",
                            ObjectValue = "'Snowflake'"
                        },
                        new
                        {
                            Id = 38,
                            Key = "OpenAIAPIKey",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 39,
                            Key = "OpenAIDefaultModelName",
                            ObjectValue = "''"
                        },
                        new
                        {
                            Id = 40,
                            Key = "CacheOnlyPrimaryKeysForFilters",
                            ObjectValue = "'0'"
                        },
                        new
                        {
                            Id = 41,
                            Key = "DatabaseVersion",
                            ObjectValue = "'106'"
                        },
                        new
                        {
                            Id = 42,
                            Key = "InitializationScriptDatabaseVersion",
                            ObjectValue = "'106'"
                        },
                        new
                        {
                            Id = 43,
                            Key = "MinimumDatabaseVersion",
                            ObjectValue = "'106'"
                        });
                });

            // DbDashboard maps to PA_UI_ELEMENT. Its property names and column names differ, so
            // SQL written by hand has to use the UIE_ column names. The relationships to users and
            // projects are declared further down, in a second Entity call for the same type.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("UIE_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // Unlike the PA_USER columns this migration changes, the dashboard audit
                    // columns stay nullable and have no database default. A row inserted without
                    // them simply holds NULL.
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

                    // Name has a length limit because it is part of the composite unique index
                    // below. The long text columns are nvarchar(max) and cannot be index keys.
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

                    // Type is a plain int with its own index, PA_UI_ELEMENT_TYPE, so rows can be
                    // filtered by type without a scan.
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

                    // This is a filtered unique index, so a name has to be unique within its
                    // project, but only for rows where both ProjectId and Name are non-null. For
                    // example, two rows named Sales in project 5 conflict, two Sales rows with a
                    // NULL project do not, and neither do two rows in project 5 whose names are
                    // NULL. The key is 888 bytes: 8 for the bigint plus 880 for the name.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_UI_ELEMENT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[UIE_PROJECT_ID] IS NOT NULL AND [UIE_NAME] IS NOT NULL");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

            // DbFilter maps to PA_VIEW with VIE_ columns. Several property names do not match
            // their columns. RulesJson is stored in VIE_CONFIGURATION, and the user id properties
            // are stored in VIE_CREATED_BY and VIE_LAST_MODIFIED_BY.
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

                    b.Property<long?>("ModelId")
                        .HasColumnType("bigint")
                        .HasColumnName("VIE_MODEL_ID");

                    // Name is nvarchar(max) with no length, which is why PA_VIEW has no unique
                    // name index like the one on PA_UI_ELEMENT: an nvarchar(max) column cannot be
                    // an index key.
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

                    // Indexes the model foreign key so that loading a model's Filters collection,
                    // and the reference check made when a model is deleted, can seek by model id.
                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

            // DbIntegrationTable maps to PA_INTEGRATION_TABLE. Besides the usual audit columns it
            // records who last imported the table and when, as its own pair of columns.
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

                    // Limited to 40 characters. The token is stored as text and nothing in this
                    // model gives it any other structure.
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

                    // ProjectId is a non-nullable long, so every integration table must belong to
                    // a project. The matching relationship below is marked IsRequired.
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

                    // The filter excludes only rows with a NULL name. ProjectId cannot be NULL
                    // here, so it needs no condition. For example, project 3 may hold any number
                    // of unnamed tables, but only one table named Orders.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

            // DbKeyValueStore maps to PA_KEY_VALUE_STORE. Its optional ProjectId is the only
            // relationship declared for it in this model, and it is indexed so rows can be looked
            // up by project.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbKeyValueStore", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("KVS_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // KVS_KEY has a length limit like other key columns, but unlike CFG_KEY it is
                    // not indexed in this model.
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

            // DbModel maps to PA_MODEL. Its relationships to users and projects, and the Filters
            // collection that DbFilter.Model points back to, are configured further down in this
            // method.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("MOD_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    // Archive user and date are separate nullable columns. Unlike the creator and
                    // modifier columns, this model declares no relationship or index for them.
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

                    // MOD_FLAGS is NOT NULL with a database default of 0. EF leaves a property out
                    // of the INSERT when it holds its CLR default, so a model saved with Flags 0
                    // gets 0 from the database. A model saved with Flags 1 has that value sent
                    // explicitly. Either way the value stored is the one that was set.
                    b.Property<int>("Flags")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("MOD_FLAGS")
                        .HasDefaultValue(0);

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

                    // The count columns are nullable bigints, so NULL and 0 are different values.
                    // Property names do not always match columns: NEventTypes is stored in
                    // MOD_NUM_ACTIVITIES, and NCaseAttributes in MOD_NUM_CASE_ATTRIBUTE_TYPES.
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

                    // Names must be unique per project except among rows whose MOD_FLAGS is 1. For
                    // example, two models named Sales in project 5 are rejected if both have flags
                    // 0, but are accepted if one of them has flags 1. A value such as 2 still
                    // takes part in the check, since the filter tests for equality with 1, not for
                    // a bit.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[MOD_PROJECT_ID] IS NOT NULL AND [MOD_NAME] IS NOT NULL AND [MOD_FLAGS] <> 1");

                    b.ToTable("PA_MODEL", (string)null);
                });

            // DbModelAttribute maps to PA_MODEL_ATTRIBUTE. Unlike most entities here, its audit
            // user ids, audit dates, model id, type, name and content are all non-nullable, so
            // every insert must supply them.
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

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY");

                    // Type comes before ModelId in this index, so it helps queries that filter on
                    // Type, or on Type and ModelId together, but cannot seek on ModelId alone.
                    // That case is covered by the separate ModelId index below.
                    b.HasIndex("Type", "ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID");

                    // Makes the combination of type, model and name unique, so one model cannot
                    // have two attributes of the same type with the same name. The key is 892
                    // bytes: 4 for the int, 8 for the bigint and 880 for the name.
                    b.HasIndex("Type", "ModelId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_NAME");

                    // This index on ModelId alone serves lookups by model only, and the delete of
                    // PA_MODEL rows that cascades to their attributes.
                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

            // DbOperationStatus maps to PA_OPERATION_STATUS. Only UserId is declared as a
            // relationship below, so SessionId, ModelId and ViewId are plain columns with no
            // foreign key in this model.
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

                    // SessionId is a nullable GUID with its own index. It holds values of the same
                    // type as DbSession.SessionId, but no key links the two tables.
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

                    // The indexes on StartTime and UserId let operation rows be filtered by time
                    // or by user without scanning the table.
                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

            // DbProject maps to PA_PROJECT. ParentId points at another PA_PROJECT row, so projects
            // form a tree through the ParentProject and ChildProjects navigations declared further
            // down.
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

                    // DeletedBy and DeletedDate are nullable columns. DeletedBy has its own index
                    // and its own foreign key to DbUser, like the created and modified pairs.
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

            // DbRole maps to PA_ROLE with an int identity key. Name is limited to 255 characters
            // and has no unique index in this model.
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

                    b.ToTable("PA_ROLE", (string)null);

                    // Six seed roles. EF matches seed rows by key value, not by their position in
                    // this list, so id 3 appearing last changes nothing. The Flags values are
                    // stored exactly as written and are not interpreted anywhere in this file.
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

            // DbRolePermission is a link table: each row pairs a role id with a permission number.
            // There is no unique index on the pair in this model, so duplicate pairs are not
            // rejected by the database.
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

                    b.ToTable("PA_ROLE_PERMISSION", (string)null);

                    // 26 seed rows in all. Role 1 has 15 of them (ids 1 to 15), covering every
                    // permission number from 1 to 17 except 8 and 15. Role 4 has 5, role 5 has 3,
                    // and roles 2, 3 and 6 have one each: 15 + 5 + 3 + 1 + 1 + 1 = 26. Permission
                    // 15 appears only for role 3.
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

            // DbScript maps to PA_SCRIPT. The Name property is stored in SCR_TITLE, so the unique
            // index and any hand-written SQL refer to that column, not to a column called
            // SCR_NAME.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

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

                    // UserId is a separate column from CreatedById and has its own index. This
                    // model declares no relationship for it.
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

                    // Titles are unique per project, but only where both the project id and the
                    // title are non-null. Scripts without a project are not covered by this
                    // uniqueness check at all.
                    b.HasIndex("ProjectId", "Name")
                        .IsUnique()
                        .HasDatabaseName("PA_SCRIPT_UNIQUE_NAME_IN_PROJECT")
                        .HasFilter("[SCR_PROJECT_ID] IS NOT NULL AND [SCR_TITLE] IS NOT NULL");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

            // DbScriptLog maps to PA_SCRIPT_LOG. Only UserId is declared as a relationship;
            // ScriptId and OperationId are plain indexed columns with no foreign key in this
            // model.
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

                    b.HasIndex("EndTime")
                        .HasDatabaseName("PA_SCRIPT_LOG_END_TIME");

                    b.HasIndex("OperationId")
                        .HasDatabaseName("PA_SCRIPT_LOG_OPERATION_ID");

                    // Calling HasIndex again with the same properties configures the same index
                    // rather than creating a second one. So the next statement adds OperationId as
                    // an INCLUDE column to PA_SCRIPT_LOG_TYPE, which lets a query filtering on
                    // ScriptId and Type read OperationId from the index without touching the
                    // table.
                    b.HasIndex("ScriptId", "Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE");

                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex("ScriptId", "Type")
                        .HasDatabaseName("PA_SCRIPT_LOG_TYPE"), new[] { "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

            // DbScriptParameter maps to PA_SCRIPT_PARAMETER. ScriptId is a non-nullable long, so
            // each parameter must belong to a script. The relationship below uses NoAction, so the
            // database rejects deleting a script that still has parameters.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("SCP_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<long>("Id"));

                    b.Property<string>("Description")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCP_DESCRIPTION");

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
                        .HasColumnName("SCP_FLAGS");

                    b.Property<string>("Name")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("SCP_NAME");

                    b.Property<long>("ScriptId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCP_SCRIPT_ID");

                    b.Property<int?>("Type")
                        .HasColumnType("int")
                        .HasColumnName("SCP_TYPE");

                    b.HasKey("Id");

                    b.HasIndex("ScriptId")
                        .HasDatabaseName("PA_SCRIPT_PARAMETER_SCRIPT");

                    b.ToTable("PA_SCRIPT_PARAMETER", (string)null);
                });

            // DbSession maps to PA_SESSION. It has both an identity key, SES_ID, and a separate
            // GUID column, SES_SESSION_ID, which has its own index.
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

                    // The database assigns NEWID() when an insert leaves SES_SESSION_ID out.
                    // Because the property is ValueGeneratedOnAdd, EF omits an empty GUID on
                    // insert and reads back the value the database generated.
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

                    b.HasIndex("FinishedDate")
                        .HasDatabaseName("PA_SESSION_FINISHED_DATE");

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_SESSION_SESSION_ID");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SESSION_USER_ID");

                    b.ToTable("PA_SESSION", (string)null);
                });

            // This entity describes PA_USER after this migration. CreatedByUserId, CreatedDate,
            // LastModifiedByUserId and LastModifiedDate are the four columns that Up adds, with
            // the same names, types, nullability and indexes.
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

                    // A non-nullable int, matching the NOT NULL that Up sets on USR_CREATED_BY.
                    // Any code that inserts users must supply an existing user id here so that the
                    // self-referencing key is satisfied.
                    b.Property<int>("CreatedByUserId")
                        .HasColumnType("int")
                        .HasColumnName("USR_CREATED_BY");

                    // HasDefaultValueSql("GETDATE()") matches the default constraint that Up adds
                    // with raw SQL. That is why the next model comparison sees no difference for
                    // this column.
                    b.Property<DateTime>("CreatedDate")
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
                        .HasColumnType("datetime")
                        .HasColumnName("USR_LAST_MODIFIED_DATE")
                        .HasDefaultValueSql("GETDATE()");

                    // LogOnName has a length limit so that it can be the key of the unique index
                    // below.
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

                    b.HasIndex("CreatedByUserId")
                        .HasDatabaseName("PA_USER_CREATED_BY");

                    b.HasIndex("LastModifiedByUserId")
                        .HasDatabaseName("PA_USER_LAST_MODIFIED_BY");

                    // Logon names must be unique among the rows that have one; any number of users
                    // may have a NULL name. Under the case-insensitive database collation, Admin
                    // and admin count as the same value and cannot both exist.
                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME")
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER", (string)null);

                    // The seed user with Id 1 points at itself for both audit columns, so it
                    // satisfies the required self-referencing keys without any other user
                    // existing. Its timestamps are fixed literals rather than the current time, so
                    // the next model comparison sees no change in this seed row.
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

            // DbUserAttribute maps to PA_USER_ATTRIBUTE. Each row belongs to one user, through a
            // required, non-nullable UserId, and may also point to a dashboard, a model or a
            // project.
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

                    // No HasColumnName is set, so EF uses the property name itself as the column
                    // name: UAT_VALUE as sql_variant, and UAT_VALUE_STRING below as nvarchar(max).
                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

                    // The Value property is stored in UAT_VALUE2, which is NOT NULL with a
                    // database default of '3'. When Value is null at insert time EF leaves the
                    // column out of the INSERT, so the row gets the string 3.
                    b.Property<string>("Value")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("UAT_VALUE2")
                        .HasDefaultValue("3");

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

            // DbUserGroup maps to PA_USER_GROUP. Both GroupId and MemberId reference DbUser, so a
            // group is itself stored as a PA_USER row, and each link row joins two user rows.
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

                    // RoleId is a nullable int. No relationship or index is declared for it in
                    // this model.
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

            // DbUserRole maps to PA_USER_ROLE and links users to roles. ProjectId is nullable, so
            // an assignment may have no project.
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

                    b.ToTable("PA_USER_ROLE", (string)null);

                    // Gives seed user 1 the roles with ids 1 and 3, which the DbRole seed names
                    // Administrator and RunScripts.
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

            // Relationships are configured in a second Entity call for each type, and EF merges
            // this call into the same entity as the earlier one. Where no OnDelete is given on an
            // optional key, EF uses ClientSetNull: the database does nothing on delete, and EF
            // sets the foreign key to null on any tracked dependents.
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

                    // WithMany("Dashboards") names the collection navigation on DbProject, so this
                    // single relationship is reachable from both ends.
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

                    // Links PA_VIEW.VIE_MODEL_ID to DbModel, and DbModel.Filters is the inverse
                    // side. The key is optional, so a filter row may exist with no model.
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

                    // Required, with NoAction on delete: the database rejects deleting a project
                    // while integration tables still reference it, and EF does not remove those
                    // rows for the caller.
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
                    // An optional link from a key-value row to a project. Its delete behavior is
                    // the ClientSetNull default.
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

                    // The inverse collection is DbProject.Models. The foreign key is nullable, so
                    // models may exist without a project.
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
                    // Both audit users are required here, with NoAction, so a user referenced by a
                    // model attribute cannot be deleted until those attribute rows no longer point
                    // at it.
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

                    // Cascade on a required key: deleting a PA_MODEL row also deletes its
                    // PA_MODEL_ATTRIBUTE rows in the database, which the ModelId-only index
                    // supports.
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
                    // The only relationship declared for DbOperationStatus. It is optional and
                    // indexed through PA_OPERATION_STATUS_USER_ID.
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

                    // A self-reference that builds the project tree. With the default
                    // ClientSetNull, the database rejects deleting a project that still has
                    // children, unless EF has those children loaded and nulls their ParentId
                    // first.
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
                    // Required, with NoAction: a role cannot be deleted while PA_ROLE_PERMISSION
                    // rows still reference it. The inverse is DbRole.RolePermissions.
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

                    // An optional project link for scripts. Its delete behavior is the
                    // ClientSetNull default.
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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
                    // The inverse collection is DbScript.Parameters. NoAction means a script's
                    // parameter rows must be removed before the script itself can be deleted.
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
                    // The inverse is DbUser.Sessions. The foreign key is nullable, so a session
                    // row can exist without a user.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", b =>
                {
                    // These two required self-references describe the PA_USER_CREATED_BY and
                    // PA_USER_LAST_MODIFIED_BY keys that Up creates. Because they are required, a
                    // user row cannot be saved without valid creator and modifier ids.
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "CreatedByUser")
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("PA_USER_CREATED_BY");

                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "LastModifiedByUser")
                        .WithMany()
                        .HasForeignKey("LastModifiedByUserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("PA_USER_LAST_MODIFIED_BY");

                    b.Navigation("CreatedByUser");

                    b.Navigation("LastModifiedByUser");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
                    // An optional key with Cascade: deleting a dashboard deletes every user
                    // attribute row that points to it. The inverse is DbDashboard.UserAttributes.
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

                    // Required, with NoAction: a user cannot be deleted while PA_USER_ATTRIBUTE
                    // rows still reference them. The inverse is DbUser.Attributes.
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
                    // The two relationships to the same DbUser type are told apart by their
                    // inverse collections. Members holds rows where the user is the group, and
                    // Groups holds rows where the user is the member.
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
                    // Each of the three keys has its own UserRoles collection on the principal
                    // side, on DbProject, DbRole and DbUser respectively.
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

            // These last Entity calls declare collection navigations on the principal types. Their
            // relationships have already been configured from the dependent side above, so each
            // Navigation call here refers to a relationship that is already defined.
            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbDashboard", b =>
                {
                    b.Navigation("UserAttributes");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbModel", b =>
                {
                    b.Navigation("Filters");
                });

            // DbProject has four collections: child projects, dashboards, models and user roles.
            // Each matches a WithMany name used above.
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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Navigation("Parameters");
                });

            // DbUser's five collections are Attributes, Groups, Members, Sessions and UserRoles.
            // The two audit self-references use WithMany() with no name, so they add no collection
            // here.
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
