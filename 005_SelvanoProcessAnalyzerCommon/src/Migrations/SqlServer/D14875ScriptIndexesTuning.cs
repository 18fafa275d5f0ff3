/*
 * Rebuilds the PA_SCRIPT_LOG_TYPE index on PA_SCRIPT_LOG. Up keys it on SCL_TYPE alone and carries
 * five more columns as included columns, and Down restores the older two-column key.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class D14875ScriptIndexesTuning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Drop comes first because the new index reuses the same name, so creating it first
            // would clash.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_TYPE",
                table: "PA_SCRIPT_LOG");

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_TYPE",
                table: "PA_SCRIPT_LOG",
                column: "SCL_TYPE")
                .Annotation("SqlServer:Include", new[] { "SCL_SCRIPT_ID", "SCL_START_TIME", "SCL_END_TIME", "SCL_RESULT", "SCL_OPERATION_ID" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_TYPE",
                table: "PA_SCRIPT_LOG");

            // Puts back the key of SCL_SCRIPT_ID then SCL_TYPE, with only SCL_OPERATION_ID
            // included.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_TYPE",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE" })
                .Annotation("SqlServer:Include", new[] { "SCL_OPERATION_ID" });
        }
    }
}
