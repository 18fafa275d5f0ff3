#pragma warning disable
#nullable disable
//-:cnd:noEmit
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Selvano.ProcessAnalyzer.Common.Migrations.SqlServer;

/// <inheritdoc />
public partial class B08566 : Migration
{
}
