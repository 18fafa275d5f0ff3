using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Selvano.ProcessAnalyzer.Common.Migrations.Postgres
{
    /// <inheritdoc />
    public partial class B08581 : Migration
    {
    }
}
