using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    public partial class B08581 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PA_CONFIGURATION");

            migrationBuilder.DropTable(
                name: "PA_INTEGRATION_TABLE");

            migrationBuilder.DropTable(
                name: "PA_KEY_VALUE_STORE");

            migrationBuilder.DropTable(
                name: "PA_MODEL_ATTRIBUTE");

            migrationBuilder.DropTable(
                name: "PA_OPERATION_STATUS");

            migrationBuilder.DropTable(
                name: "PA_ROLE_PERMISSION");

            migrationBuilder.DropTable(
                name: "PA_SCRIPT_LOG");

            migrationBuilder.DropTable(
                name: "PA_SCRIPT_PARAMETER");

            migrationBuilder.DropTable(
                name: "PA_SESSION");

            migrationBuilder.DropTable(
                name: "PA_USER_ATTRIBUTE");

            migrationBuilder.DropTable(
                name: "PA_USER_GROUP");

            migrationBuilder.DropTable(
                name: "PA_USER_ROLE");

            migrationBuilder.DropTable(
                name: "PA_VIEW");

            migrationBuilder.DropTable(
                name: "PA_SCRIPT");

            migrationBuilder.DropTable(
                name: "PA_UI_ELEMENT");

            migrationBuilder.DropTable(
                name: "PA_ROLE");

            migrationBuilder.DropTable(
                name: "PA_MODEL");

            migrationBuilder.DropTable(
                name: "PA_PROJECT");

            migrationBuilder.DropTable(
                name: "PA_USER");
        }
    }
}
