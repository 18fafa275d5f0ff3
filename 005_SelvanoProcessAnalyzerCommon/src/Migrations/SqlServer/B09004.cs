/*
 * Adds three keyed rows to the PA_CONFIGURATION key/value table when the EF Core migration is
 * applied, and removes them by key when it is rolled back, so Up and Down stay exact inverses.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class B09004 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row pairs a key with the same literal of two single-quote characters as its
            // value, and all three go in one batch insert.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[,]
                {
                    { "ExternalOAuthServerConfiguration", "''" },
                    { "BuiltInOAuthServerConfiguration", "''" },
                    { "McpServerConfiguration", "''" }
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows are matched on CFG_KEY alone, so any value stored under these keys since Up ran
            // is deleted too.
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
    }
}
