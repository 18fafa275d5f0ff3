using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Sql;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// A data frame query (filter, column selection, ordering, row limit) written as SQL of the Snowflake and Redshift dialects.
/// </summary>
public class SqlDataFrameTests
{
    private static readonly KeyValuePair<string, ColumnDataTypeConfiguration>[] Columns =
    [
        new("Country", ColumnDataTypeConfiguration.String),
        new("Amount", ColumnDataTypeConfiguration.Float),
    ];

    private static string Script(DistributedSqlConnection connection) =>
        new SqlDataFrame(connection, "Orders", Columns)
            .AddFilter("Country", new object[] { "FI", "O'B" }, true)
            .SelectColumns(new object[] { "Country", "Amount" })
            .AddOrderBy(new object[] { "Amount" }, new object[] { false })
            .Head(10)
            .GetFullScript();

    [Fact]
    public void QueryIsWrittenInEachDialect()
    {
        var snowflake = Script(new SnowflakeConnection(new Dictionary<string, string>(), null, "", null, null, null, null));
        var redshift = Script(new RedshiftConnection(new Dictionary<string, string>(), null, "", null, null, null, null));

        // The source columns are cast to the dialect's types.
        Assert.Contains("cast((\"Country\") as string) as \"Country\"", snowflake);
        Assert.Contains("cast((\"Country\") as varchar(65535)) as \"Country\"", redshift);

        foreach (var script in new[] { snowflake, redshift })
        {
            // Each step becomes a CTE read by the next; the filter values are escaped literals.
            Assert.Contains("with \"df_1\" as", script);
            Assert.Contains("where (\"df_1\".\"Country\" in ('FI','O''B'))", script);
            Assert.Contains("select top 10", script);
            Assert.Contains("order by \"df_3\".\"Amount\" desc", script);
            Assert.DoesNotContain("df_2", script);
        }
    }
}
