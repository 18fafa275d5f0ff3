using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    [DbContext(typeof(PaContextSqlServer))]
    [Migration("20241201000000_B-08566")]
    public partial class B08566 : Migration
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .UseCollation("SQL_Latin1_General_CP1_CI_AS")
                .HasAnnotation("ProductVersion", "8.0.11")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbConfiguration", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("int")
                        .HasColumnName("CFG_ID");

                    SqlServerPropertyBuilderExtensions.UseIdentityColumn(b.Property<int>("Id"));

                    b.Property<string>("Key")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("CFG_KEY");

                    b.Property<object>("ObjectValue")
                        .HasColumnType("sql_variant")
                        .HasColumnName("CFG_VALUE");

                    b.HasKey("Id");

                    b.HasIndex("Key")
                        .HasDatabaseName("PA_CONFIGURATION_KEY");

                    b.ToTable("PA_CONFIGURATION", (string)null);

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

                    b.HasIndex("CreatedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_CREATED_BY");

                    b.HasIndex("LastModifiedBy")
                        .HasDatabaseName("PA_UI_ELEMENT_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_UI_ELEMENT_PROJECT_ID");

                    b.HasIndex("Type")
                        .HasDatabaseName("PA_UI_ELEMENT_TYPE");

                    b.ToTable("PA_UI_ELEMENT", (string)null);
                });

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

                    b.HasIndex("ModelId")
                        .HasDatabaseName("PA_VIEW_MODEL_ID");

                    b.ToTable("PA_VIEW", (string)null);
                });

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

                    b.HasIndex("CreatedById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_CREATED_BY");

                    b.HasIndex("LastImportById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_LAST_IMPORT_BY");

                    b.HasIndex("LastModifiedById")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_INTEGRATION_TABLE_PROJECT_ID");

                    b.HasIndex(new[] { "ProjectId", "Name" }, "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT")
                        .IsUnique()
                        .HasFilter("[ITA_NAME] IS NOT NULL");

                    b.ToTable("PA_INTEGRATION_TABLE", (string)null);
                });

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

                    b.ToTable("PA_KEY_VALUE_STORE", (string)null);
                });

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

                    b.Property<int?>("Flags")
                        .HasColumnType("int")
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

                    b.HasIndex("CreatorId")
                        .HasDatabaseName("PA_MODEL_CREATED_BY");

                    b.HasIndex("LastModifierId")
                        .HasDatabaseName("PA_MODEL_LAST_MODIFIED_BY");

                    b.HasIndex("ProjectId")
                        .HasDatabaseName("PA_MODEL_PROJECT_ID");

                    b.ToTable("PA_MODEL", (string)null);
                });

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

                    b.HasIndex(new[] { "Type", "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID");

                    b.HasIndex(new[] { "Type", "ModelId", "Name" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME")
                        .IsUnique();

                    b.HasIndex(new[] { "ModelId" }, "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY");

                    b.ToTable("PA_MODEL_ATTRIBUTE", (string)null);
                });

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

                    b.HasIndex("SessionId")
                        .HasDatabaseName("PA_OPERATION_STATUS_SESSION_ID");

                    b.HasIndex("StartTime")
                        .HasDatabaseName("PA_OPERATION_STATUS_START_TIME");

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_OPERATION_STATUS_USER_ID");

                    b.ToTable("PA_OPERATION_STATUS", (string)null);
                });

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

                    b.Property<long?>("ProjectId")
                        .HasColumnType("bigint")
                        .HasColumnName("SCR_PROJECT_ID");

                    b.Property<string>("Text")
                        .HasColumnType("nvarchar(max)")
                        .HasColumnName("SCR_TEXT");

                    b.Property<string>("Title")
                        .HasMaxLength(440)
                        .HasColumnType("nvarchar(440)")
                        .HasColumnName("SCR_TITLE");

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

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_USER");

                    b.ToTable("PA_SCRIPT", (string)null);
                });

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

                    b.HasIndex(new[] { "ScriptId", "Type" }, "PA_SCRIPT_LOG_TYPE");

                    SqlServerIndexBuilderExtensions.IncludeProperties(b.HasIndex(new[] { "ScriptId", "Type" }, "PA_SCRIPT_LOG_TYPE"), new[] { "OperationId" });

                    b.HasIndex("UserId")
                        .HasDatabaseName("PA_SCRIPT_LOG_USER_ID");

                    b.ToTable("PA_SCRIPT_LOG", (string)null);
                });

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

                    b.HasIndex("LogOnName")
                        .IsUnique()
                        .HasDatabaseName("PA_USER_UNIQUE_LOGON_NAME")
                        .HasFilter("[USR_LOGON_NAME] IS NOT NULL");

                    b.ToTable("PA_USER", (string)null);

                    b.HasData(
                        new
                        {
                            Id = 1,
                            LogOnName = "Administrator",
                            PasswordHash = "JoqQpfSsVrlzr7gxpbfOupAF0U3EgZLBdtJAvqIqRCha5nsVSZtyHkXK5DfubBci"
                        });
                });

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

                    b.Property<object>("UAT_VALUE")
                        .HasColumnType("sql_variant");

                    b.Property<string>("UAT_VALUE_STRING")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("UserId")
                        .HasColumnType("int")
                        .HasColumnName("UAT_USER_ID");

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

                    b.HasIndex("GroupId")
                        .HasDatabaseName("PA_USER_GROUP_GROUP_ID");

                    b.HasIndex("MemberId")
                        .HasDatabaseName("PA_USER_GROUP_MEMBER_ID");

                    b.ToTable("PA_USER_GROUP", (string)null);
                });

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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScriptParameter", b =>
                {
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
                    b.HasOne("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUser", "User")
                        .WithMany("Sessions")
                        .HasForeignKey("UserId")
                        .HasConstraintName("PA_SESSION_USER");

                    b.Navigation("User");
                });

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbUserAttribute", b =>
                {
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

            modelBuilder.Entity("Selvano.ProcessAnalyzer.Common.Sql.Entities.DbScript", b =>
                {
                    b.Navigation("Parameters");
                });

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
