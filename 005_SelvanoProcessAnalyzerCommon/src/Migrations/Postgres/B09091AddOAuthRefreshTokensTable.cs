/*
 * Adds a PA_OAUTH_TOKENS table to the PostgreSQL schema, in which each row belongs to one PA_USER
 * row. The table gets three indexes: on expiry date, on token hash and on user. Down reverses all
 * of this by dropping the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class B09091AddOAuthRefreshTokensTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // OTK_ID is an identity-by-default column, so PostgreSQL fills it in when an insert
            // omits it. The hash, user id and both timestamps are NOT NULL; client id, username
            // and scope may be null.
            migrationBuilder.CreateTable(
                name: "PA_OAUTH_TOKENS",
                columns: table => new
                {
                    OTK_ID = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OTK_CLIENT_ID = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    OTK_TOKEN_HASH = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: false),
                    OTK_USER_ID = table.Column<int>(type: "integer", nullable: false),
                    OTK_USERNAME = table.Column<string>(type: "character varying(440)", maxLength: 440, nullable: true),
                    OTK_SCOPE = table.Column<string>(type: "text", nullable: true),
                    OTK_CREATED_DATE = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    OTK_EXPIRES_DATE = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PA_OAUTH_TOKENS", x => x.OTK_ID);
                    // Because of the cascade, deleting a PA_USER row also deletes every token row
                    // that points to it.
                    table.ForeignKey(
                        name: "PA_OAUTH_TOKEN_USER",
                        column: x => x.OTK_USER_ID,
                        principalTable: "PA_USER",
                        principalColumn: "USR_ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index is not unique. It lets queries that filter or sort on OTK_EXPIRES_DATE
            // use an index instead of scanning the table.
            migrationBuilder.CreateIndex(
                name: "PA_OAUTH_TOKEN_EXPIRES_DATE",
                table: "PA_OAUTH_TOKENS",
                column: "OTK_EXPIRES_DATE");

            // This index is unique, so a second insert with the same hash fails and a lookup by
            // hash returns at most one row.
            migrationBuilder.CreateIndex(
                name: "PA_OAUTH_TOKEN_HASH",
                table: "PA_OAUTH_TOKENS",
                column: "OTK_TOKEN_HASH",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "PA_OAUTH_TOKEN_USER_ID",
                table: "PA_OAUTH_TOKENS",
                column: "OTK_USER_ID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and foreign key, so no separate drops
            // are needed. All stored token rows are lost.
            migrationBuilder.DropTable(
                name: "PA_OAUTH_TOKENS");
        }
    }
}
