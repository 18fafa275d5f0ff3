/*
 * Adds a composite index on the script log table over script, type and descending id, and drops it
 * on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class B09080scriptsoptimization : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the id column is descending, the log rows for one script and type come
            // newest first in index order.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only this index is removed; the separate script-and-type index is left untouched.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");
        }
    }
}
