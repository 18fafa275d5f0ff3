/*
 * Adds a composite index on the script log table on rollout and drops it on rollback, with both
 * steps using the same index name and table.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class B09080scriptsoptimization : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows for one script id and type sit together in the index, ordered by log id from
            // highest to lowest.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must match the name and table used in Up, or rollback cannot find the index.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");
        }
    }
}
