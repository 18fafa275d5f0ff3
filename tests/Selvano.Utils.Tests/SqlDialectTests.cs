/*
 * Calls SqlDialect members directly on the SQL Server and Snowflake singletons and compares the
 * strings they return: literal quoting, row limit clauses from ApplyLimits, and join conditions
 * built from JoinedColumns read out of a Hashtable. Negative limits and incomplete join specs
 * throw CalculationException.
 */
using System.Collections;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Sql;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// The SQL that the SQL Server and Snowflake dialects write for literals, row limits and join conditions.
/// </summary>
public class SqlDialectTests
{
    private static readonly SqlDialect SqlServer = SqlServerDialect.Instance;
    private static readonly SqlDialect Snowflake = SnowflakeSqlDialect.Instance;

    [Fact]
    public void LiteralsAreQuotedAndEscapedPerDialect()
    {
        // SQL Server puts N before string literals and doubles quotes; Snowflake also doubles
        // backslashes, and null becomes the keyword null.
        Assert.Equal("N'O''Brien'", SqlServer.GetLiteral("O'Brien", ColumnDataTypeConfiguration.String));
        Assert.Equal("'a\\\\b''c'", Snowflake.GetLiteral("a\\b'c", ColumnDataTypeConfiguration.String));
        Assert.Equal("null", Snowflake.GetLiteral(null, ColumnDataTypeConfiguration.String));

        var boolean = new ColumnDataTypeConfiguration(ColumnDataType.Boolean);
        // A boolean becomes 1 on SQL Server and true on Snowflake.
        Assert.Equal("1", SqlServer.GetLiteral(true, boolean));
        Assert.Equal("true", Snowflake.GetLiteral(true, boolean));
        Assert.Equal("42", SqlServer.GetLiteral(42L, ColumnDataTypeConfiguration.Integer));
    }

    [Fact]
    public void RowLimitsUseTopOrOffsetPerDialect()
    {
        // ApplyLimits returns one fragment for after select and one for the end of the query; with
        // no offset, SQL Server uses top.
        SqlServer.ApplyLimits(null, 10, false, out var top, out var limit);
        Assert.Equal(("top 10\r\n  ", ""), (top, limit));

        // With an offset on ordered rows, SQL Server switches to offset/fetch and the top fragment
        // stays empty.
        SqlServer.ApplyLimits(20, 10, true, out top, out limit);
        Assert.Equal(("", "\r\noffset 20 rows fetch next 10 rows only"), (top, limit));

        // OFFSET needs an ORDER BY in T-SQL, so unordered rows get a no-op ordering.
        SqlServer.ApplyLimits(20, null, false, out top, out limit);
        Assert.Equal("\r\norder by (select null) offset 20 rows", limit);

        Snowflake.ApplyLimits(20, 10, true, out top, out limit);
        Assert.Equal(("", "\r\nlimit 10 offset 20"), (top, limit));

        // A negative offset or row count is rejected.
        Assert.Throws<CalculationException>(() => Snowflake.ApplyLimits(-1, 10, true, out _, out _));
        Assert.Throws<CalculationException>(() => SqlServer.ApplyLimits(5, -1, true, out _, out _));
    }

    [Fact]
    public void JoinConditionsMatchNullKeysUnlessTheyCannotBeNull()
    {
        // Without NotNull the columns may hold nulls, so the condition also has to match null
        // against null.
        var nullable = SqlDataFrame.JoinedColumns.ReadFrom(new Hashtable { ["Left"] = "a", ["Right"] = "b" }, "l", "r");
        var notNull = SqlDataFrame.JoinedColumns.ReadFrom(new Hashtable { ["Left"] = "a", ["Right"] = "b", ["NotNull"] = true }, "l", "r");

        // SQL Server writes null-safe equality as equality or both-null, while Snowflake uses is
        // not distinct from.
        Assert.Equal("((\"l\".\"a\" = \"r\".\"b\") or ((\"l\".\"a\" is null) and (\"r\".\"b\" is null)))",
            SqlServer.GetJoinConditions(JoinType.Inner, [nullable]));
        Assert.Equal("(\"l\".\"a\" is not distinct from \"r\".\"b\")", Snowflake.GetJoinConditions(JoinType.Inner, [nullable]));
        // With NotNull true, both dialects use plain equality.
        Assert.Equal("(\"l\".\"a\" = \"r\".\"b\")", SqlServer.GetJoinConditions(JoinType.Inner, [notNull]));
        Assert.Equal("(\"l\".\"a\" = \"r\".\"b\")", Snowflake.GetJoinConditions(JoinType.Inner, [notNull]));

        // A spec without Right cannot be read.
        Assert.Throws<CalculationException>(() => SqlDataFrame.JoinedColumns.ReadFrom(new Hashtable { ["Left"] = "a" }, "l", "r"));
    }
}
