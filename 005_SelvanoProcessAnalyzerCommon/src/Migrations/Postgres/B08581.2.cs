using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class B08581 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PA_CONFIGURATION",
                columns: table => new
                {
                    CFG_ID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CFG_KEY = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    CFG_VALUE = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_CONFIGURATION", x => x.CFG_ID);
                });

            migrationBuilder.CreateTable(
                name: "PA_ROLE",
                columns: table => new
                {
                    ROL_ID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ROL_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    ROL_NAME = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_ROLE", x => x.ROL_ID);
                });

            migrationBuilder.CreateTable(
                name: "PA_USER",
                columns: table => new
                {
                    USR_ID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    USR_BLOCKED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    USR_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    USR_EMAIL = table.Column<string>(type: "text", nullable: true),
                    USR_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    USR_FULL_NAME = table.Column<string>(type: "text", nullable: true),
                    USR_LAST_LOGIN_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    USR_LOGON_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    USR_LOGIN_ATTEMPTS_COUNT = table.Column<int>(type: "integer", nullable: true),
                    USR_PASSWORD_HASH = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_USER", x => x.USR_ID);
                });

            migrationBuilder.CreateTable(
                name: "PA_ROLE_PERMISSION",
                columns: table => new
                {
                    ROP_ID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ROP_ROLE_ID = table.Column<int>(type: "integer", nullable: false),
                    ROP_PERMISSION_ID = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_ROLE_PERMISSION", x => x.ROP_ID);
                    table.ForeignKey(
                        name: "PA_PA_ROLE_PERMISSION_ROLE",
                        column: x => x.ROP_ROLE_ID,
                        principalTable: "PA_ROLE",
                        principalColumn: "ROL_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_OPERATION_STATUS",
                columns: table => new
                {
                    OPE_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OPE_USER_ID = table.Column<int>(type: "integer", nullable: true),
                    OPE_ADDITIONAL_DATA = table.Column<string>(type: "text", nullable: true),
                    OPE_END_TIME = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    OPE_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    OPE_LAST_POLLING_TIME = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    OPE_MESSAGE = table.Column<string>(type: "text", nullable: true),
                    OPE_MODEL_ID = table.Column<long>(type: "bigint", nullable: true),
                    OPE_NAME = table.Column<string>(type: "text", nullable: true),
                    OPE_PARAMETERS = table.Column<string>(type: "text", nullable: true),
                    OPE_REQUEST_ID = table.Column<string>(type: "text", nullable: true),
                    OPE_SESSION_ID = table.Column<Guid>(type: "uuid", nullable: true),
                    OPE_START_TIME = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    OPE_VIEW_ID = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_OPERATION_STATUS", x => x.OPE_ID);
                    table.ForeignKey(
                        name: "PA_OPERATION_STATUS_USER",
                        column: x => x.OPE_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_PROJECT",
                columns: table => new
                {
                    PRO_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PRO_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    PRO_DELETED_BY = table.Column<int>(type: "integer", nullable: true),
                    PRO_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    PRO_PARENT_ID = table.Column<long>(type: "bigint", nullable: true),
                    PRO_CONFIGURATION = table.Column<string>(type: "text", nullable: true),
                    PRO_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PRO_DELETED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PRO_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    PRO_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    PRO_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PRO_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_PROJECT", x => x.PRO_ID);
                    table.ForeignKey(
                        name: "PA_PROJECT_CREATED_BY",
                        column: x => x.PRO_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_PROJECT_DELETED_BY",
                        column: x => x.PRO_DELETED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_PROJECT_LAST_MODIFIED_BY",
                        column: x => x.PRO_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_PROJECT_PARENT_ID",
                        column: x => x.PRO_PARENT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_SCRIPT_LOG",
                columns: table => new
                {
                    SCL_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SCL_USER_ID = table.Column<int>(type: "integer", nullable: true),
                    SCL_ADDITIONAL_DATA = table.Column<string>(type: "text", nullable: true),
                    SCL_END_TIME = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SCL_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    SCL_LOG = table.Column<string>(type: "text", nullable: true),
                    SCL_OPERATION_ID = table.Column<long>(type: "bigint", nullable: true),
                    SCL_RESULT = table.Column<string>(type: "text", nullable: true),
                    SCL_SCRIPT_ID = table.Column<long>(type: "bigint", nullable: true),
                    SCL_START_TIME = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SCL_TYPE = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_SCRIPT_LOG", x => x.SCL_ID);
                    table.ForeignKey(
                        name: "PA_SCRIPT_LOG_USER_ID",
                        column: x => x.SCL_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_SESSION",
                columns: table => new
                {
                    SES_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SES_USER_ID = table.Column<int>(type: "integer", nullable: true),
                    SES_ADDITIONAL_DATA = table.Column<string>(type: "text", nullable: true),
                    SES_AUTHENTICATION_METHOD = table.Column<int>(type: "integer", nullable: true),
                    SES_CLIENT_VERSION = table.Column<string>(type: "text", nullable: true),
                    SES_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SES_FINISHED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SES_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    SES_LAST_ACCESS = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SES_SERVER_VERSION = table.Column<string>(type: "text", nullable: true),
                    SES_SESSION_ID = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "gen_random_uuid()"),
                    SES_USER_IP_ADDRESS = table.Column<string>(type: "text", nullable: true),
                    SES_USER_LOGON_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_SESSION", x => x.SES_ID);
                    table.ForeignKey(
                        name: "PA_SESSION_USER",
                        column: x => x.SES_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_USER_GROUP",
                columns: table => new
                {
                    USG_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    USG_GROUP_ID = table.Column<int>(type: "integer", nullable: true),
                    USG_MEMBER_ID = table.Column<int>(type: "integer", nullable: true),
                    USG_ROLE_ID = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_USER_GROUP", x => x.USG_ID);
                    table.ForeignKey(
                        name: "PA_USER_GROUP_GROUP",
                        column: x => x.USG_GROUP_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_USER_GROUP_MEMBER",
                        column: x => x.USG_MEMBER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_INTEGRATION_TABLE",
                columns: table => new
                {
                    ITA_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ITA_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    ITA_LAST_IMPORT_BY = table.Column<int>(type: "integer", nullable: true),
                    ITA_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    ITA_PROJECT_ID = table.Column<long>(type: "bigint", nullable: false),
                    ITA_CONFIGURATION = table.Column<string>(type: "text", nullable: true),
                    ITA_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ITA_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    ITA_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    ITA_LAST_CHANGE_COMMIT_DATE = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ITA_LAST_CHANGE_COMMIT_TOKEN = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    ITA_LAST_IMPORT_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ITA_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    ITA_LOG = table.Column<string>(type: "text", nullable: true),
                    ITA_MAX_NUM_COLUMNS = table.Column<long>(type: "bigint", nullable: true),
                    ITA_MAX_NUM_ROWS = table.Column<long>(type: "bigint", nullable: true),
                    ITA_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    ITA_NUM_ROWS = table.Column<long>(type: "bigint", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_INTEGRATION_TABLE", x => x.ITA_ID);
                    table.ForeignKey(
                        name: "PA_INTEGRATION_TABLE_CREATED_BY",
                        column: x => x.ITA_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_INTEGRATION_TABLE_LAST_IMPORT_BY",
                        column: x => x.ITA_LAST_IMPORT_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY",
                        column: x => x.ITA_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_INTEGRATION_TABLE_PROJECT",
                        column: x => x.ITA_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_KEY_VALUE_STORE",
                columns: table => new
                {
                    KVS_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    KVS_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    KVS_KEY = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    KVS_TYPE = table.Column<int>(type: "integer", nullable: true),
                    KVS_VALUE = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_KEY_VALUE_STORE", x => x.KVS_ID);
                    table.ForeignKey(
                        name: "PA_KEY_VALUE_STORE_PROJECT",
                        column: x => x.KVS_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_MODEL",
                columns: table => new
                {
                    MOD_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    MOD_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    MOD_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    MOD_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    MOD_ARCHIVED_BY = table.Column<int>(type: "integer", nullable: true),
                    MOD_ARCHIVED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    MOD_CONFIGURATION = table.Column<string>(type: "text", nullable: true),
                    MOD_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    MOD_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    MOD_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    MOD_LAST_IMPORT_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    MOD_LAST_IMPORT_BY = table.Column<int>(type: "integer", nullable: true),
                    MOD_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    MOD_NUM_CASE_ATTRIBUTE_TYPES = table.Column<long>(type: "bigint", nullable: true),
                    MOD_NUM_CASES = table.Column<long>(type: "bigint", nullable: true),
                    MOD_NUM_EVENT_ATTRIBUTE_TYPES = table.Column<long>(type: "bigint", nullable: true),
                    MOD_NUM_ACTIVITIES = table.Column<long>(type: "bigint", nullable: true),
                    MOD_NUM_EVENTS = table.Column<long>(type: "bigint", nullable: true),
                    MOD_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_MODEL", x => x.MOD_ID);
                    table.ForeignKey(
                        name: "PA_MODEL_CREATED_BY",
                        column: x => x.MOD_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_MODEL_LAST_MODIFIED_BY",
                        column: x => x.MOD_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_MODEL_PROJECT",
                        column: x => x.MOD_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_SCRIPT",
                columns: table => new
                {
                    SCR_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SCR_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    SCR_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    SCR_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    SCR_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SCR_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    SCR_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    SCR_LANGUAGE = table.Column<int>(type: "integer", nullable: true),
                    SCR_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SCR_TEXT = table.Column<string>(type: "text", nullable: true),
                    SCR_TITLE = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    SCR_USER_ID = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_SCRIPT", x => x.SCR_ID);
                    table.ForeignKey(
                        name: "PA_SCRIPT_CREATED_BY",
                        column: x => x.SCR_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_SCRIPT_LAST_MODIFIED_BY",
                        column: x => x.SCR_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_SCRIPT_PROJECT",
                        column: x => x.SCR_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_UI_ELEMENT",
                columns: table => new
                {
                    UIE_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UIE_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    UIE_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    UIE_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    UIE_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    UIE_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    UIE_IDENTIFIER = table.Column<string>(type: "text", nullable: true),
                    UIE_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    UIE_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    UIE_PROPERTIES = table.Column<string>(type: "text", nullable: true),
                    UIE_TYPE = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_UI_ELEMENT", x => x.UIE_ID);
                    table.ForeignKey(
                        name: "PA_UI_ELEMENT_CREATED_BY_USER_ID",
                        column: x => x.UIE_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_UI_ELEMENT_LAST_MODIFIED_BY_USER_ID",
                        column: x => x.UIE_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_UI_ELEMENT_PROJECT",
                        column: x => x.UIE_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_USER_ROLE",
                columns: table => new
                {
                    URO_ID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    URO_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    URO_ROLE_ID = table.Column<int>(type: "integer", nullable: true),
                    URO_USER_ID = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_USER_ROLE", x => x.URO_ID);
                    table.ForeignKey(
                        name: "PA_USER_ROLE_PROJECT",
                        column: x => x.URO_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                    table.ForeignKey(
                        name: "PA_USER_ROLE_ROLE",
                        column: x => x.URO_ROLE_ID,
                        principalTable: "PA_ROLE",
                        principalColumn: "ROL_ID");
                    table.ForeignKey(
                        name: "PA_USER_ROLE_USER",
                        column: x => x.URO_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_MODEL_ATTRIBUTE",
                columns: table => new
                {
                    MA_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    MA_CREATED_BY = table.Column<int>(type: "integer", nullable: false),
                    MA_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: false),
                    MA_MODEL_ID = table.Column<long>(type: "bigint", nullable: false),
                    MA_CONTENT = table.Column<string>(type: "text", nullable: false),
                    MA_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    MA_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    MA_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    MA_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: false),
                    MA_TYPE = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_MODEL_ATTRIBUTE", x => x.MA_ID);
                    table.ForeignKey(
                        name: "PA_MODEL_ATTRIBUTE_CREATED_BY_USER_ID",
                        column: x => x.MA_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY_USER_ID",
                        column: x => x.MA_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_MODEL_ATTRIBUTE_MODEL",
                        column: x => x.MA_MODEL_ID,
                        principalTable: "PA_MODEL",
                        principalColumn: "MOD_ID",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "PA_VIEW",
                columns: table => new
                {
                    VIE_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    VIE_CREATED_BY = table.Column<int>(type: "integer", nullable: true),
                    VIE_LAST_MODIFIED_BY = table.Column<int>(type: "integer", nullable: true),
                    VIE_MODEL_ID = table.Column<long>(type: "bigint", nullable: true),
                    VIE_CREATED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    VIE_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    VIE_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    VIE_LAST_MODIFIED_DATE = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    VIE_NAME = table.Column<string>(type: "text", nullable: true),
                    VIE_PUBLISH_MODE = table.Column<int>(type: "integer", nullable: true),
                    VIE_CONFIGURATION = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_VIEW", x => x.VIE_ID);
                    table.ForeignKey(
                        name: "PA_VIEW_CREATED_BY",
                        column: x => x.VIE_CREATED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_VIEW_LAST_MODIFIED_BY",
                        column: x => x.VIE_LAST_MODIFIED_BY,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                    table.ForeignKey(
                        name: "PA_VIEW_MODEL",
                        column: x => x.VIE_MODEL_ID,
                        principalTable: "PA_MODEL",
                        principalColumn: "MOD_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_SCRIPT_PARAMETER",
                columns: table => new
                {
                    SCP_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SCP_SCRIPT_ID = table.Column<long>(type: "bigint", nullable: false),
                    SCP_DESCRIPTION = table.Column<string>(type: "text", nullable: true),
                    SCP_FLAGS = table.Column<int>(type: "integer", nullable: true),
                    SCP_NAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    SCP_TYPE = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_SCRIPT_PARAMETER", x => x.SCP_ID);
                    table.ForeignKey(
                        name: "PA_SCRIPT_PARAMETER_SCRIPT",
                        column: x => x.SCP_SCRIPT_ID,
                        principalTable: "PA_SCRIPT",
                        principalColumn: "SCR_ID");
                });

            migrationBuilder.CreateTable(
                name: "PA_USER_ATTRIBUTE",
                columns: table => new
                {
                    UAT_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UAT_DASHBOARD_ID = table.Column<long>(type: "bigint", nullable: true),
                    UAT_MODEL_ID = table.Column<long>(type: "bigint", nullable: true),
                    UAT_PROJECT_ID = table.Column<long>(type: "bigint", nullable: true),
                    UAT_USER_ID = table.Column<int>(type: "integer", nullable: false),
                    UAT_KEY = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    UAT_VALUE2 = table.Column<string>(type: "text", nullable: false, defaultValue: "3")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_USER_ATTRIBUTE", x => x.UAT_ID);
                    table.ForeignKey(
                        name: "PA_USER_ATTRIBUTE_DASHBOARD",
                        column: x => x.UAT_DASHBOARD_ID,
                        principalTable: "PA_UI_ELEMENT",
                        principalColumn: "UIE_ID",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "PA_USER_ATTRIBUTE_MODEL",
                        column: x => x.UAT_MODEL_ID,
                        principalTable: "PA_MODEL",
                        principalColumn: "MOD_ID");
                    table.ForeignKey(
                        name: "PA_USER_ATTRIBUTE_PROJECT",
                        column: x => x.UAT_PROJECT_ID,
                        principalTable: "PA_PROJECT",
                        principalColumn: "PRO_ID");
                    table.ForeignKey(
                        name: "PA_USER_ATTRIBUTE_USER",
                        column: x => x.UAT_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID");
                });

            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_ID", "CFG_KEY", "CFG_VALUE" },
                values: new object[,]
                {
                    { 1, "DatabaseBulkCopyTimeout", "600" },
                    { 2, "DatabaseBulkCopyBatchSize", "5000" },
                    { 3, "DatabaseAvailabilityMode", "0" },
                    { 4, "SessionIdleTimeout", "3600" },
                    { 5, "SessionMaximumDuration", "86400" },
                    { 6, "DeleteModelsInRecycleBinOnStartup", "0" },
                    { 7, "SandboxDatabaseConnectionString", "" },
                    { 8, "SandboxDatabaseBulkCopyTimeout", "600" },
                    { 9, "SandboxDatabaseBulkCopyBatchSize", "5000" },
                    { 10, "StartupModelLoadingMaxParallelism", "2" },
                    { 11, "AllowExternalDatasources", "true" },
                    { 12, "ServiceProviderLocation", "" },
                    { 13, "SAMLMetadataUrl", "" },
                    { 14, "SAMLUserIdAttribute", "" },
                    { 15, "SAMLEncryptionCertificate", "" },
                    { 16, "SAMLSigningCertificate", "" },
                    { 17, "DefaultUiLanguage", "" },
                    { 18, "NumberOfParallelModelReaders", "4" },
                    { 19, "AllowNonTemporaryETLTargetTable", "false" },
                    { 20, "AuthenticationMethod", "1" },
                    { 21, "LDAPConnectionString", "" },
                    { 22, "LDAPUserFilter", "" },
                    { 23, "LDAPUserSearchBase", "" },
                    { 24, "LDAPUserIdAttributeName", "" },
                    { 25, "LDAPServerUserName", "" },
                    { 26, "LDAPServerPassword", "" },
                    { 27, "SmtpServer", "" },
                    { 28, "SmtpPort", "25" },
                    { 29, "SmtpAuthenticationUsername", "" },
                    { 30, "SmtpAuthenticationPassword", "" },
                    { 31, "SmtpEnableSSL", "false" },
                    { 32, "SmtpFromAddress", "" },
                    { 33, "RedshiftConnectionString", "" },
                    { 34, "SqlServerConnectionString", "" },
                    { 35, "SnowflakeConnectionString", "" },
                    { 36, "QueryTimeout", "300" },
                    { 37, "DefaultDataSource", "Snowflake" },
                    { 38, "OpenAIAPIKey", "" },
                    { 39, "OpenAIDefaultModelName", "" },
                    { 40, "CacheOnlyPrimaryKeysForFilters", "0" },
                    { 41, "DatabaseVersion", "106" },
                    { 42, "InitializationScriptDatabaseVersion", "106" },
                    { 43, "MinimumDatabaseVersion", "106" }
                });

            migrationBuilder.InsertData(
                table: "PA_ROLE",
                columns: new[] { "ROL_ID", "ROL_FLAGS", "ROL_NAME" },
                values: new object[,]
                {
                    { 1, 3, "Administrator" },
                    { 2, 1, "ModelCreator" },
                    { 4, 2, "Designer" },
                    { 5, 2, "Analyzer" },
                    { 6, 2, "Viewer" }
                });

            migrationBuilder.InsertData(
                table: "PA_USER",
                columns: new[] { "USR_ID", "USR_BLOCKED_DATE", "USR_DESCRIPTION", "USR_EMAIL", "USR_FLAGS", "USR_FULL_NAME", "USR_LAST_LOGIN_DATE", "USR_LOGON_NAME", "USR_LOGIN_ATTEMPTS_COUNT", "USR_PASSWORD_HASH" },
                values: new object[] { 1, null, null, null, null, null, null, "Administrator", null, "JoqQpfSsVrlzr7gxpbfOupAF0U3EgZLBdtJAvqIqRCha5nsVSZtyHkXK5DfubBci" });

            migrationBuilder.InsertData(
                table: "PA_ROLE_PERMISSION",
                columns: new[] { "ROP_ID", "ROP_PERMISSION_ID", "ROP_ROLE_ID" },
                values: new object[,]
                {
                    { 1, 1, 1 },
                    { 2, 2, 1 },
                    { 3, 3, 1 },
                    { 4, 4, 1 },
                    { 5, 5, 1 },
                    { 6, 6, 1 },
                    { 7, 7, 1 },
                    { 8, 9, 1 },
                    { 9, 10, 1 },
                    { 10, 11, 1 },
                    { 11, 12, 1 },
                    { 12, 13, 1 },
                    { 13, 14, 1 },
                    { 14, 16, 1 },
                    { 15, 17, 1 },
                    { 16, 4, 2 },
                    { 17, 1, 4 },
                    { 18, 2, 4 },
                    { 19, 4, 4 },
                    { 20, 6, 4 },
                    { 21, 17, 4 },
                    { 22, 1, 5 },
                    { 23, 6, 5 },
                    { 24, 17, 5 },
                    { 25, 1, 6 }
                });

            migrationBuilder.InsertData(
                table: "PA_USER_ROLE",
                columns: new[] { "URO_ID", "URO_PROJECT_ID", "URO_ROLE_ID", "URO_USER_ID" },
                values: new object[] { 1, null, 1, 1 });

            migrationBuilder.CreateIndex(
                name: "PA_CONFIGURATION_KEY",
                table: "PA_CONFIGURATION",
                column: "CFG_KEY");

            migrationBuilder.CreateIndex(
                name: "PA_INTEGRATION_TABLE_CREATED_BY",
                table: "PA_INTEGRATION_TABLE",
                column: "ITA_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_INTEGRATION_TABLE_LAST_IMPORT_BY",
                table: "PA_INTEGRATION_TABLE",
                column: "ITA_LAST_IMPORT_BY");

            migrationBuilder.CreateIndex(
                name: "PA_INTEGRATION_TABLE_LAST_MODIFIED_BY",
                table: "PA_INTEGRATION_TABLE",
                column: "ITA_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_INTEGRATION_TABLE_PROJECT_ID",
                table: "PA_INTEGRATION_TABLE",
                column: "ITA_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_INTEGRATION_TABLE_UNIQUE_NAME_IN_PROJECT",
                table: "PA_INTEGRATION_TABLE",
                columns: new[] { "ITA_PROJECT_ID", "ITA_NAME" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "PA_KEY_VALUE_STORE_PROJECT_ID",
                table: "PA_KEY_VALUE_STORE",
                column: "KVS_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_CREATED_BY",
                table: "PA_MODEL",
                column: "MOD_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_LAST_MODIFIED_BY",
                table: "PA_MODEL",
                column: "MOD_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_PROJECT_ID",
                table: "PA_MODEL",
                column: "MOD_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_ATTRIBUTE_CREATED_BY",
                table: "PA_MODEL_ATTRIBUTE",
                column: "MA_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_ATTRIBUTE_LAST_MODIFIED_BY",
                table: "PA_MODEL_ATTRIBUTE",
                column: "MA_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_ATTRIBUTE_MODEL_ID",
                table: "PA_MODEL_ATTRIBUTE",
                columns: new[] { "MA_TYPE", "MA_MODEL_ID" });

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_ATTRIBUTE_MODEL_ID_NAME",
                table: "PA_MODEL_ATTRIBUTE",
                columns: new[] { "MA_TYPE", "MA_MODEL_ID", "MA_NAME" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "PA_MODEL_ATTRIBUTE_MODEL_ID_ONLY",
                table: "PA_MODEL_ATTRIBUTE",
                column: "MA_MODEL_ID");

            migrationBuilder.CreateIndex(
                name: "PA_OPERATION_STATUS_SESSION_ID",
                table: "PA_OPERATION_STATUS",
                column: "OPE_SESSION_ID");

            migrationBuilder.CreateIndex(
                name: "PA_OPERATION_STATUS_START_TIME",
                table: "PA_OPERATION_STATUS",
                column: "OPE_START_TIME");

            migrationBuilder.CreateIndex(
                name: "PA_OPERATION_STATUS_USER_ID",
                table: "PA_OPERATION_STATUS",
                column: "OPE_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_PROJECT_CREATED_BY",
                table: "PA_PROJECT",
                column: "PRO_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_PROJECT_DELETED_BY",
                table: "PA_PROJECT",
                column: "PRO_DELETED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_PROJECT_LAST_MODIFIED_BY",
                table: "PA_PROJECT",
                column: "PRO_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_PROJECT_PARENT_ID",
                table: "PA_PROJECT",
                column: "PRO_PARENT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_ROLE_PERMISSION_ROLE_ID",
                table: "PA_ROLE_PERMISSION",
                column: "ROP_ROLE_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_CREATED_BY",
                table: "PA_SCRIPT",
                column: "SCR_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LAST_MODIFIED_BY",
                table: "PA_SCRIPT",
                column: "SCR_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_PROJECT",
                table: "PA_SCRIPT",
                column: "SCR_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_USER",
                table: "PA_SCRIPT",
                column: "SCR_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_END_TIME",
                table: "PA_SCRIPT_LOG",
                column: "SCL_END_TIME");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_OPERATION_ID",
                table: "PA_SCRIPT_LOG",
                column: "SCL_OPERATION_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_TYPE",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE" })
                .Annotation("Npgsql:IndexInclude", new[] { "SCL_OPERATION_ID" });

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_USER_ID",
                table: "PA_SCRIPT_LOG",
                column: "SCL_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_PARAMETER_SCRIPT",
                table: "PA_SCRIPT_PARAMETER",
                column: "SCP_SCRIPT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SESSION_FINISHED_DATE",
                table: "PA_SESSION",
                column: "SES_FINISHED_DATE");

            migrationBuilder.CreateIndex(
                name: "PA_SESSION_SESSION_ID",
                table: "PA_SESSION",
                column: "SES_SESSION_ID");

            migrationBuilder.CreateIndex(
                name: "PA_SESSION_USER_ID",
                table: "PA_SESSION",
                column: "SES_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_UI_ELEMENT_CREATED_BY",
                table: "PA_UI_ELEMENT",
                column: "UIE_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_UI_ELEMENT_LAST_MODIFIED_BY",
                table: "PA_UI_ELEMENT",
                column: "UIE_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_UI_ELEMENT_PROJECT_ID",
                table: "PA_UI_ELEMENT",
                column: "UIE_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_UI_ELEMENT_TYPE",
                table: "PA_UI_ELEMENT",
                column: "UIE_TYPE");

            migrationBuilder.CreateIndex(
                name: "PA_USER_UNIQUE_LOGON_NAME",
                table: "PA_USER",
                column: "USR_LOGON_NAME",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "PA_USER_ATTRIBUTE_DASHBOARD_ID",
                table: "PA_USER_ATTRIBUTE",
                column: "UAT_DASHBOARD_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ATTRIBUTE_KEY",
                table: "PA_USER_ATTRIBUTE",
                column: "UAT_KEY");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ATTRIBUTE_MODEL_ID",
                table: "PA_USER_ATTRIBUTE",
                column: "UAT_MODEL_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ATTRIBUTE_PROJECT_ID",
                table: "PA_USER_ATTRIBUTE",
                column: "UAT_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ATTRIBUTE_USER_ID",
                table: "PA_USER_ATTRIBUTE",
                column: "UAT_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_GROUP_GROUP_ID",
                table: "PA_USER_GROUP",
                column: "USG_GROUP_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_GROUP_MEMBER_ID",
                table: "PA_USER_GROUP",
                column: "USG_MEMBER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ROLE_PROJECT_ID",
                table: "PA_USER_ROLE",
                column: "URO_PROJECT_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ROLE_ROLE_ID",
                table: "PA_USER_ROLE",
                column: "URO_ROLE_ID");

            migrationBuilder.CreateIndex(
                name: "PA_USER_ROLE_USER_ID",
                table: "PA_USER_ROLE",
                column: "URO_USER_ID");

            migrationBuilder.CreateIndex(
                name: "PA_VIEW_CREATED_BY",
                table: "PA_VIEW",
                column: "VIE_CREATED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_VIEW_LAST_MODIFIED_BY",
                table: "PA_VIEW",
                column: "VIE_LAST_MODIFIED_BY");

            migrationBuilder.CreateIndex(
                name: "PA_VIEW_MODEL_ID",
                table: "PA_VIEW",
                column: "VIE_MODEL_ID");
        }
    }
}
