/*
 * Reverts a SQL Server schema migration by dropping nineteen PA_ tables through Entity Framework
 * Core's MigrationBuilder, in the order listed, so PA_USER, PA_PROJECT and PA_MODEL go last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    public partial class B08566 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable only queues an operation; EF Core runs the queued DROP TABLE
            // statements in this order when the migration is reverted.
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

            // PA_SCRIPT follows PA_SCRIPT_LOG and PA_SCRIPT_PARAMETER; if either holds a foreign
            // key to it, SQL Server would reject dropping it first.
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

            // PA_USER is dropped after PA_SESSION and the PA_USER_ tables, so any of them
            // referencing it is already gone.
            migrationBuilder.DropTable(
                name: "PA_USER");
        }
    }
}
