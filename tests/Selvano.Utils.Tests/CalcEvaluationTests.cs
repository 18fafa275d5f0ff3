/*
 * Checks how the expression language evaluates date arithmetic, chains over arrays, optional
 * arguments, #sql columns on in-memory data frames, joins, clustering and in-memory analyses. Each
 * test makes its own generic context, through Eval or CreateGenericContext, so nothing a test
 * defines reaches another; the only shared state is the context types the static constructor
 * registers once. Analysis tests build an AnalysisConfiguration and compare the SimpleDataTable's
 * rows as joined strings, sorted with Order wherever row order is not part of the rule. The Calc
 * collection makes xUnit run its classes one after another.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// Evaluation rules the language's callers rest on (date arithmetic, chains over arrays,
/// optional arguments, #sql over in-memory data frames, the in-memory query, balanced clustering).
/// </summary>
[Collection("Calc")]
public class CalcEvaluationTests
{
    /// <summary>
    /// Runs once, before any test of the class creates a context.
    /// </summary>
    static CalcEvaluationTests() => BaseContext.RegisterProductIndependentContextTypes();

    /// <summary>
    /// A new context per call, so a let or function of one expression is unknown to the next.
    /// </summary>
    private static object Eval(string expression) => BaseContext.CreateGenericContext().EvaluateExpression(expression);

    [Fact]
    public void DatesSubtractToTimeSpansAndMoveByTimeSpans()
    {
        // 2024 is a leap year: 31 days of January plus 29 of February give 60.
        Assert.Equal(TimeSpan.FromDays(60), Eval("DateTime(2024, 3, 1) - DateTime(2024, 1, 1)"));
        // Two days past 28 February 2024 pass through the leap day and land on 1 March.
        Assert.Equal(new DateTime(2024, 3, 1), Eval("DateTime(2024, 2, 28) + TimeSpan(2)"));
        Assert.Equal(new DateTime(2024, 2, 29), Eval("DateTime(2024, 3, 1) - TimeSpan(1)"));
    }

    [Fact]
    public void EachChainedStepOnAnArrayRunsOnce()
    {
        // Each step runs once per item: 1 becomes 2, then 102; a step run twice would give 203.
        Assert.Equal(new object[] { 102L, 103L, 104L }, Eval("[1, 2, 3].(_ + 1).(_ + 100)"));
        // Where keeps 2 and 3, so 2 + 100 + 1000 = 1102.
        Assert.Equal(new object[] { 1102L, 1103L }, Eval("[1, 2, 3].Where(_ > 1).(_ + 100).(_ + 1000)"));
    }

    [Fact]
    public void MinAndMaxTakeTheirSecondArgumentAsOptional()
    {
        // Convert.ToInt32 makes the check hold whatever numeric type Min answers.
        Assert.Equal(2, Convert.ToInt32(Eval("Min([3, 9, 2])")));
        Assert.Equal(9, Convert.ToInt32(Eval("Max([3, 9, 2])")));
    }

    [Fact]
    public void SqlColumnOnAnInMemoryDataFrameFindsItsColumn()
    {
        const string df = "let df = ToDataFrame([[\"FI\", 10], [\"SE\", 5], [\"NO\", 2]], [\"Country\", \"Amount\"]); ";
        // Only FI (10) and SE (5) pass Amount > 4; NO (2) is dropped.
        Assert.Equal(new object[] { "FI", "SE" }, Eval(df + "df.Where(#sql{Column(\"Amount\") > 4}).Column(\"Country\")"));
        // Each Amount doubled: 10, 5 and 2 give 20, 10 and 4.
        Assert.Equal(new object[] { 20L, 10L, 4L }, Eval(df + "df.WithColumn(\"Double\", #sql{Column(\"Amount\") * 2}).Column(\"Double\")"));
    }

    [Fact]
    public void LeftOuterJoinGivesOneRowPerMatch()
    {
        var context = BaseContext.CreateGenericContext();
        context.Root = new object[] { 1, 2 };
        // Root items 1 and 2 are matched against [1, 1, 3] by the item itself.
        var joined = (SimpleDataTable)context.EvaluateExpression("JoinWith([1, 1, 3], [x => _], \"LeftOuter\")");
        // Root 1 matches both 1s, so two rows; root 2 matches nothing and the left outer join
        // keeps it with an empty right side.
        Assert.Equal(["1:1", "1:1", "2:"], joined.Rows.Select(row => string.Join(":", row)));
    }

    [Fact]
    public void QueryGroupsRootObjectsByDimension()
    {
        var configuration = new AnalysisConfiguration
        {
            Root = "[1, 2, 3, 4, 5]",
            Dimensions = [new Dimension { Name = "Odd", Expression = "_ % 2" }],
            Values = [new Value { Name = "N", Expression = "Count(_)" }],
        };
        var result = (SimpleDataTable)BaseContext.CreateGenericContext().GetAnalysis(configuration, new Dictionary<string, string>());
        // _ % 2 is 1 for 1, 3 and 5 and 0 for 2 and 4, giving counts 3 and 2.
        Assert.Equal(["0:2", "1:3"], result.Rows.Select(row => $"{row[0]}:{row[1]}").Order());
    }

    [Fact]
    public void DelayedValueLandsInItsOwnColumn()
    {
        var configuration = new AnalysisConfiguration
        {
            Root = "[1, 2, 3]",
            Dimensions = [new Dimension { Name = "V", Expression = "_" }],
            Values = [new Value { Name = "N", Expression = "Count(_)" },
                new Value { Name = "D", Expression = "Sum(_) * 10", DelayEvaluation = true }],
        };
        var result = (SimpleDataTable)BaseContext.CreateGenericContext().GetAnalysis(configuration, new Dictionary<string, string>());
        // Each dimension value holds one item, so N is 1 and the delayed D is the value times 10,
        // in the third column.
        Assert.Equal(["1:1:10", "2:1:20", "3:1:30"], result.Rows.Select(row => $"{row[0]}:{row[1]}:{row[2]}").Order());
    }

    [Fact]
    public void DelayedValuesFollowTheirRowsAfterCriteria()
    {
        var configuration = new AnalysisConfiguration
        {
            Root = "[1, 2, 3, 4, 5]",
            Dimensions = [new Dimension { Name = "V", Expression = "_" }],
            Values = [new Value { Name = "N", Expression = "Sum(_) * 10", DelayEvaluation = true }],
            Criteria = "_[0] > 2",
        };
        var result = (SimpleDataTable)BaseContext.CreateGenericContext().GetAnalysis(configuration, new Dictionary<string, string>());
        // The criterion keeps rows whose first column exceeds 2; their delayed values 30, 40 and
        // 50 must stay with rows 3, 4 and 5.
        Assert.Equal(["3:30", "4:40", "5:50"], result.Rows.Select(row => $"{row[0]}:{row[1]}").Order());
    }

    [Fact]
    public void BalancedKMeansGivesClustersOfEqualSize()
    {
        // The result's first item is the label array, one label per point.
        var labels = (object[])((object[])Eval("BalancedKMeans([[0], [1], [2], [10], [11], [12]], 3)"))[0];
        Assert.All(labels.GroupBy(label => label), cluster => Assert.Equal(2, cluster.Count()));
        // Six points in three clusters of two each.
        Assert.Equal(3, labels.Distinct().Count());
    }

    [Fact]
    public void MaxAndMedianCompareWholeNumbersOfDifferentTypes()
    {
        // Day is an int, the literals are longs.
        Assert.Equal(5, Convert.ToInt32(Eval("Max([DateTime(2024, 1, 5).Day, 3])")));
        // Median of 5, 3 and 9 is 5.
        Assert.Equal(5.0, Convert.ToDouble(Eval("Median([DateTime(2024, 1, 5).Day, 3, 9])")));
    }

    [Fact]
    public void TimeSpanTimesAFractionKeepsTheFraction()
    {
        // 1.5 days is 36 hours, in either operand order.
        Assert.Equal(TimeSpan.FromHours(36), Eval("TimeSpan(1) * 1.5"));
        Assert.Equal(TimeSpan.FromHours(36), Eval("1.5 * TimeSpan(1)"));
    }

    [Fact]
    public void RoundOfADateRoundsThatDate()
    {
        // Rounded to 60 seconds, 40 seconds past 10:00 goes up to 10:01.
        Assert.Equal(new DateTime(2024, 1, 1, 10, 1, 0), Eval("Round(DateTime(2024, 1, 1, 10, 0, 40), 60)"));
    }

    [Fact]
    public void ToStringFormatsDatesAndTimeSpansAsThemselvesAndTakesItsFormatAsOptional()
    {
        Assert.Equal("2024-01-02 03:04:05.678", Eval("ToString(DateTime(2024, 1, 2, 3, 4, 5, 678), \"yyyy-MM-dd HH:mm:ss.fff\")"));
        // TimeSpan custom formats need the colon escaped, hence the backslashes.
        Assert.Equal("13:30", Eval("ToString(TimeSpan(0, 13, 30), \"hh\\\\:mm\")"));
        Assert.Equal("1234.5", Eval("ToString(1234.5)"));
    }

    [Fact]
    public void ShuffleWithoutASeedKeepsTheItems()
    {
        // Without a seed the order is not fixed, so the items are sorted before comparing.
        Assert.Equal(new object[] { 1, 2, 3 }, ((object[])Eval("Shuffle([1, 2, 3])")).OrderBy(item => item));
    }

    [Fact]
    public void SetColumnsLeavesTheSourceDataFrameAsItWas()
    {
        const string df = "let df = ToDataFrame([[\"FI\", 10], [\"SE\", 5]], [\"Country\", \"Amount\"]); ";
        // df2 has Amount set to 0 while df must still hold 10 and 5.
        var amounts = (object[])Eval(df + "let df2 = df.SetColumns([\"Amount\": 0]); [df.Column(\"Amount\"), df2.Column(\"Amount\")]");
        Assert.Equal(new object[] { 10, 5 }, amounts[0]);
        Assert.Equal(new object[] { 0, 0 }, amounts[1]);
    }

    [Fact]
    public void SqlSubstringPastTheEndAndSliceFromFarBackOnAnInMemoryDataFrame()
    {
        // Start 4 of "hello" gives "lo"; "hi" is shorter than that and gives an empty string, not
        // an error.
        Assert.Equal(new object[] { "lo", "" }, Eval("ToDataFrame([[\"hello\"], [\"hi\"]], [\"S\"]).WithColumn(\"T\", #sql{Substring(Column(\"S\"), 4)}).Column(\"T\")"));
        // A start far before the array's beginning still yields its first two items.
        var slice = (object[])Eval("ToDataFrame([[[1, 2, 3, 4]]], [\"A\"]).WithColumn(\"T\", #sql{ArraySlice(Column(\"A\"), -10, 2)}).Column(\"T\")");
        Assert.Equal(new object[] { 1, 2 }, (object[])slice[0]);
    }

    [Fact]
    public void ChainAfterAnOptimizedCallRunsOnce()
    {
        // First([1, 2]) is 1, plus 10 gives 11; a chain run twice would give 21.
        Assert.Equal(11L, Eval("function EventsByType(x) { return [1, 2]; } First(EventsByType(1)).(_ + 10)"));
        // Attribute gives 1 for each of two items, Sum is 2, plus 10 gives 12.
        Assert.Equal(12d, Eval("function Attribute(name) { return 1; } let arr = [1, 2]; Sum(arr.Attribute(\"a\")).(_ + 10)"));
    }

    [Fact]
    public void AggregatedOthersRowSkipsHiddenDimensions()
    {
        var configuration = new AnalysisConfiguration
        {
            Root = "[1, 2, 3, 4, 5]",
            Dimensions = [new Dimension { Name = "V", Expression = "_", AggregationExpression = "\"others\"" },
                new Dimension { Name = "H", Expression = "_ * 10", IsHidden = true }],
            Values = [new Value { Name = "N", Expression = "Sum(_)", AggregationExpression = "Sum(_)" }],
            Ordering = [new Order { Name = "V", Direction = SortDirection.Ascending }],
            MaximumRowCount = 3,
            AggregateOthers = true,
        };
        var result = (SimpleDataTable)BaseContext.CreateGenericContext().GetAnalysis(configuration, new Dictionary<string, string>());
        // MaximumRowCount 3 keeps rows 1 and 2 and sums 3 + 4 + 5 = 12 into the others row; the
        // hidden H is not in the row, so the second field is N.
        Assert.Equal(["1:1", "2:2", "others:12"], result.Rows.Select(row => $"{row[0]}:{row[1]}"));
    }
}
