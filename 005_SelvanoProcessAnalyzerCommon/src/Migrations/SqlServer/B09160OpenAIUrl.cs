/*
 * Adds one configuration row on upgrade and deletes it by key on rollback, so Up and Down undo
 * each other.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
	/// <inheritdoc />
    public partial class B09160OpenAIUrl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
			// Writes only the key and value columns, setting the OpenAIUrl entry to the chat
			// completions endpoint.
			migrationBuilder.InsertData(
				table: "PA_CONFIGURATION",
				columns: new[] { "CFG_KEY", "CFG_VALUE" },
				values: new object[] { "OpenAIUrl", "https://api.openai.com/v1/chat/completions" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
			// Matches on CFG_KEY alone, so the row is removed even if its value was changed after
			// Up ran.
			migrationBuilder.DeleteData(
				table: "PA_CONFIGURATION",
				keyColumn: "CFG_KEY",
				keyValue: "OpenAIUrl");
        }
    }
}
