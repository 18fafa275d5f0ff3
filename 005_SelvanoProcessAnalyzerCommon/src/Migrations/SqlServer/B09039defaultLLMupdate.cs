/*
 * Adds the AIAgentDefaultModelName configuration row with an empty quoted value on upgrade, and
 * deletes it by key on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class B09039defaultLLMupdate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CFG_ID is left out, so the identity column assigns the new row's id.
            migrationBuilder.InsertData(
                table: "PA_CONFIGURATION",
                columns: new[] { "CFG_KEY", "CFG_VALUE" },
                values: new object[] { "AIAgentDefaultModelName", "''" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PA_CONFIGURATION_KEY is not unique, so every row with this key is deleted.
            migrationBuilder.DeleteData(
                table: "PA_CONFIGURATION",
                keyColumn: "CFG_KEY",
                keyValue: "AIAgentDefaultModelName");
        }
    }
}
