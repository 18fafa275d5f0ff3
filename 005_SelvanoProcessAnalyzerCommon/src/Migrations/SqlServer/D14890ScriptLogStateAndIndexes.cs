/*
 * EF Core migration that backfills script-log rows of type 0 from their linked operation-status
 * rows on SQL Server. It then rebuilds one index with included columns and adds a start-time
 * index. Down drops both indexes and restores the first without included columns. The backfilled
 * data is left as it is.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class D14890ScriptLogStateAndIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index name is reused below with included columns, so the existing index must be
            // dropped before it can be recreated.
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");

            // Bit 1 of OPE_FLAGS is ORed into SCL_FLAGS, and a null SCL_END_TIME is filled from
            // OPE_END_TIME; values already set are kept. For example, SCL_FLAGS 4 with OPE_FLAGS 3
            // gives 4 | 1 = 5. Rows without a matching operation get nulls from the LEFT JOIN,
            // fail the WHERE, and stay untouched. The WHERE clause limits the update to rows that
            // would actually change.
            migrationBuilder.Sql(@"UPDATE scriptLog
SET scriptLog.[SCL_FLAGS] = COALESCE(scriptLog.[SCL_FLAGS], 0)
        | CASE WHEN (COALESCE(operationStatus.[OPE_FLAGS], 0) & 1) = 1 THEN 1 ELSE 0 END,
    scriptLog.[SCL_END_TIME] = COALESCE(scriptLog.[SCL_END_TIME], operationStatus.[OPE_END_TIME])
FROM [PA_SCRIPT_LOG] AS scriptLog
LEFT JOIN [PA_OPERATION_STATUS] AS operationStatus
    ON operationStatus.[OPE_ID] = scriptLog.[SCL_OPERATION_ID]
WHERE scriptLog.[SCL_TYPE] = 0
    AND (
        (scriptLog.[SCL_END_TIME] IS NULL AND operationStatus.[OPE_END_TIME] IS NOT NULL)
        OR (
            (COALESCE(scriptLog.[SCL_FLAGS], 0) & 1) = 0
            AND (COALESCE(operationStatus.[OPE_FLAGS], 0) & 1) = 1
        )
    );", suppressTransaction: false);

            // SCL_ID descends within each script and type, so the newest rows come first. The
            // included columns let such lookups read flags, times and operation id from the index
            // alone.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true })
                .Annotation("SqlServer:Include", new[] { "SCL_FLAGS", "SCL_START_TIME", "SCL_END_TIME", "SCL_OPERATION_ID" });

            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_START_TIME_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_START_TIME", "SCL_ID" },
                descending: new bool[0])
                .Annotation("SqlServer:Include", new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_FLAGS", "SCL_END_TIME", "SCL_USER_ID" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG");

            migrationBuilder.DropIndex(
                name: "PA_SCRIPT_LOG_START_TIME_ID",
                table: "PA_SCRIPT_LOG");

            // This restores the earlier form of the index, with the same keys and order but no
            // included columns.
            migrationBuilder.CreateIndex(
                name: "PA_SCRIPT_LOG_SCRIPT_TYPE_ID",
                table: "PA_SCRIPT_LOG",
                columns: new[] { "SCL_SCRIPT_ID", "SCL_TYPE", "SCL_ID" },
                descending: new[] { false, false, true });
        }
    }
}
