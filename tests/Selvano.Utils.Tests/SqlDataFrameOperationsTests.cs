/*
 * Evaluates expression-language calls on SqlDataFrame values and checks pieces of the SQL script
 * each dialect produces. Sql binds two frames, orders and names, over one connection as variables,
 * evaluates the expression in a generic context and returns GetFullScript. Connection builds that
 * connection by evaluating a Create...Connection call with a placeholder ODBC string.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Sql;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// The SQL of the language's data frame functions on a table's data frame (grouping, a
/// #sql filter, a join), as 005 writes them.
/// </summary>
[Collection("Calc")]
public class SqlDataFrameOperationsTests
{
    /// <summary>
    /// Context types have to be registered before a generic context is created; the static
    /// constructor does this once for the class.
    /// </summary>
    static SqlDataFrameOperationsTests() => BaseContext.RegisterProductIndependentContextTypes();

    private static readonly KeyValuePair<string, ColumnDataTypeConfiguration>[] Columns =
    [
        new("Country", ColumnDataTypeConfiguration.String),
        new("Amount", ColumnDataTypeConfiguration.Float),
    ];

    /// <summary>
    /// The result is cast to SqlDataFrame, so an expression that yields anything else fails here
    /// with InvalidCastException.
    /// </summary>
    private static string Sql(DistributedSqlConnection connection, string expression) =>
        ((SqlDataFrame)BaseContext.CreateGenericContext().EvaluateExpression(expression, new Dictionary<string, object>
        {
            ["orders"] = new SqlDataFrame(connection, "orders", Columns),
            ["names"] = new SqlDataFrame(connection, "names", Columns),
        })).GetFullScript();

    /// <summary>
    /// The doubled braces in the interpolated string produce the literal #{...} object syntax of
    /// the language.
    /// </summary>
    private static DistributedSqlConnection Connection(string dialect) =>
        (DistributedSqlConnection)BaseContext.CreateGenericContext().EvaluateExpression($"Create{dialect}Connection(#{{\"OdbcConnectionString\": \"Driver=none\"}})");

    [Fact]
    public void AggregateAfterGroupBySumsPerGroup()
    {
        var sql = Sql(Connection("Redshift"), "orders.GroupBy([\"Country\"]).Aggregate([\"Total\": \"Amount\"], [\"Sum\"])");
        // The sum casts Amount to float inside the aggregate, and its alias Total comes from the
        // key of the map argument.
        Assert.Contains("sum(cast((\"df_1\".\"Amount\") as float)) as \"Total\"", sql);
        Assert.Contains("group by \"df_1\".\"Country\"", sql);
    }

    [Fact]
    public void FilterOnATableNamesItsAlias()
    {
        var sql = Sql(Connection("Redshift"), "orders.Where(#sql{Column(\"Amount\") > 4})");
        Assert.Contains("from orders as \"df_1\"", sql);
        Assert.Contains("where (\"df_1\".\"Amount\">4)", sql);
    }

    [Fact]
    public void SparkJoinQuotesNamesWithBackticks()
    {
        var sql = Sql(Connection("Spark"), "orders.Join(names, [\"Country\": \"Country\"], \"inner\")");
        // Spark quotes identifiers with backticks, so no double quote appears anywhere in the
        // script.
        Assert.Contains("inner join `df_1` as `", sql);
        Assert.DoesNotContain("\"", sql);
    }

    [Fact]
    public void RedshiftConcatJoinsTextWithTheConcatenationOperator()
    {
        var sql = Sql(Connection("Redshift"), "orders.WithExpressionColumn(\"Label\", #sql{Concat(Column(\"Country\"), \"-\")})");
        // Redshift casts each operand to varchar(65535) and joins them with ||.
        Assert.Contains("(cast(\"Country\" as varchar(65535)) || cast('-' as varchar(65535))) as \"Label\"", sql);
    }
}
