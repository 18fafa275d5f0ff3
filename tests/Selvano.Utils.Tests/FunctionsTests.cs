/*
 * Exercises the helpers that turn a string dictionary into typed values: GetParameterValue with
 * its default, optional and canBeEmpty rules, the nullable and bool variants, and
 * GetSafeParameters. All tests read the shared Parameters dictionary, whose keys cover a number,
 * an empty string, a word flag, a decimal, an unparsable value and an enum name.
 */
using Selvano.Utils;
using Xunit;

namespace Selvano.Utils.Tests;

public class FunctionsTests
{
    /// <summary>
    /// Shared by all tests, so no test writes to it; GetSafeParametersCopies checks that writing to
    /// its copy leaves it unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Parameters = new()
    {
        { "Count", "12" }, { "Empty", "" }, { "Flag", "Yes" }, { "Ratio", "0.25" }, { "Bad", "x1" }, { "Mode", "descending" }
    };

    [Fact]
    public void GetParameterValueGivesDefaultWhenMissing()
    {
        Assert.Equal(12, Functions.GetParameterValue(Parameters, "Count", 0));
        Assert.Equal(3, Functions.GetParameterValue(Parameters, "Missing", 3));
        // A null dictionary is treated like a missing key and gives the default.
        Assert.Equal(3, Functions.GetParameterValue(null, "Count", 3));
        Assert.Equal(0.25, Parameters.GetParameterValue("Ratio", 0d));
        // The lowercase "descending" still parses to ColumnSortMode.Descending.
        Assert.Equal(ColumnSortMode.Descending, Parameters.GetParameterValue("Mode", ColumnSortMode.None));
        Assert.Null(Functions.GetParameterValue(Parameters, "Missing", null, true));
    }

    [Fact]
    public void EmptyValuesFollowOptionalAndCanBeEmpty()
    {
        // For a string, an empty value counts as present unless optional is set; with optional and
        // canBeEmpty both true the empty string is kept again.
        Assert.Equal("", Functions.GetParameterValue(Parameters, "Empty", "d"));
        Assert.Equal("d", Functions.GetParameterValue(Parameters, "Empty", "d", optional: true));
        Assert.Equal("", Functions.GetParameterValue(Parameters, "Empty", "d", true, canBeEmpty: true));
        // For an int, the empty value gives the default 5 even without optional.
        Assert.Equal(5, Functions.GetParameterValue(Parameters, "Empty", 5));
        Assert.Null(Parameters.GetNullableParameterValue<int>("Empty"));
        Assert.Equal(12, Parameters.GetNullableParameterValue<int>("Count"));
    }

    [Fact]
    public void InvalidValueIsAnInvalidParameterValueError()
    {
        // "x1" is not a number, so the failure comes out as an UnsupportedOperation fault with the
        // InvalidParameterValue code, while StringToBool below throws a plain FormatException.
        var e = Assert.IsType<FaultException<UnsupportedOperation>>(Record.Exception(() => Functions.GetParameterValue(Parameters, "Bad", 0)));
        Assert.Equal(ExceptionCodes.InvalidParameterValue, e.Detail.ExceptionCode);
    }

    [Fact]
    public void GetParameterValueAsBoolReadsWordsAndNumbers()
    {
        Assert.True(Functions.GetParameterValueAsBool(Parameters, "Flag"));
        Assert.False(Functions.GetParameterValueAsBool(Parameters, "Missing"));
        // An empty value falls back to the supplied default, here true.
        Assert.True(Functions.GetParameterValueAsBool(Parameters, "Empty", true));
        Assert.False(Functions.StringToBool("0"));
        Assert.Throws<FormatException>(() => Functions.StringToBool("maybe"));
    }

    [Fact]
    public void GetSafeParametersCopies()
    {
        var copy = Functions.GetSafeParameters(Parameters);
        copy["Count"] = "1";
        Assert.Equal("12", Parameters["Count"]);
        Assert.Empty(Functions.GetSafeParameters(null));
    }
}
