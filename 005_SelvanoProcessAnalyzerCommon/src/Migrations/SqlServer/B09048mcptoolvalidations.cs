/*
 * Entity Framework Core migration for SQL Server that adds the nullable text column
 * SCR_CONFIGURATION to PA_SCRIPT, and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class B09048mcptoolvalidations : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "SCR_CONFIGURATION",
                table: "PA_SCRIPT",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values already stored in this column.
            migrationBuilder.DropColumn(
                name: "SCR_CONFIGURATION",
                table: "PA_SCRIPT");
        }
    }
}
