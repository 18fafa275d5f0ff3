/*
 * Postgres migration that adds the nullable text column USR_DEFAULT_DASHBOARD to PA_USER and, when
 * reverted, drops it again.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class B08791 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value.
            migrationBuilder.AddColumn<string>(
                name: "USR_DEFAULT_DASHBOARD",
                table: "PA_USER",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values; reapplying Up yields an empty column.
            migrationBuilder.DropColumn(
                name: "USR_DEFAULT_DASHBOARD",
                table: "PA_USER");
        }
    }
}
