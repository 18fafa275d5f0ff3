/*
 * Tests the string encodings and general helpers in Functions and their extension forms: nested
 * dictionary and list encodings, escaped splitting, flat XML maps, enum checks, duration
 * statistics, shortened id lists, JSON merging and trend period names. Most tests pass a value
 * through an encoder and its matching reader and compare the result with the input.
 */
using System.Xml;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Xunit;

namespace Selvano.Utils.Tests;

/// <summary>
/// The encodings and helpers that the process analyzer's settings, selections and exports rest on.
/// </summary>
public class ObjectFunctionsTests
{
    /// <summary>
    /// The values 1, 2 and 4 leave gaps at 0, at 3 and above 4, so the defined-value check and the
    /// range check give different answers for 3.
    /// </summary>
    private enum Gapped { A = 1, B = 2, D = 4 }

    [Fact]
    public void BenchmarkSettingsSurviveTheDoubleEncoding()
    {
        // As AnalysisSettings.BenchmarkSettings stores them: each dictionary encoded, then the list.
        var settings = new List<Dictionary<string, string>>
        {
            new() { { "FilterId", "3" }, { "Name", "a, \"b\"; c\\d\r\ne" } },
            new() { { "SelectedAttributeType", "7,8" } }
        };
        // Each dictionary is encoded with no length limit, then the list of encoded strings is
        // encoded again.
        var stored = settings.Select(item => item.ToStringWithEncodedContent(int.MaxValue, false)).ToList().ToStringWithEncodedContent();

        // Reading undoes the two steps in reverse: ToStringList first, then ToStringDictionary on
        // each item.
        var read = stored.ToStringList().Select(item => item.ToStringDictionary()).ToList();

        Assert.Equal(settings, read);
    }

    [Fact]
    public void PlainValuesRunToTheNextSemicolon()
    {
        // Inline benchmark attributes: "avc=id,value;ave=id".
        var read = "avc=12,a\\,b;ave=3".ToStringDictionary();

        // Unencoded values are read up to the next semicolon, so the comma and backslash stay as
        // written; a key without "=" causes a FormatException.
        Assert.Equal("12,a\\,b", read["avc"]);
        Assert.Equal("3", read["ave"]);
        Assert.Throws<FormatException>(() => "novalue".ToStringDictionary());
    }

    [Fact]
    public void EncodedLabelIsReadUpToItsTerminator()
    {
        var label = "A.b,c".ToStringWithEncodedContent(".,");
        // Encoding escapes "." and "," inside the label. ExtractEncodedString then reads up to the
        // first unescaped "." and returns what follows, including the terminator.
        var rest = (label + ".0.2").ExtractEncodedString(out var decoded, ".");

        Assert.Equal("A.b,c", decoded);
        Assert.Equal(".0.2", rest);
        // With no terminator, the whole input is the decoded value and the rest is empty.
        Assert.Equal("", "abc".ExtractEncodedString(out decoded, "."));
        Assert.Equal("abc", decoded);
    }

    [Fact]
    public void SplitterKeepsEscapedSeparators()
    {
        // The escaped comma stays inside "a,b" with its backslash removed, and a trailing
        // separator gives a final empty string.
        Assert.Equal(new[] { "a,b", "(empty)", "" }, new EscapedStringSplitter(",", "\\\\").Split("a\\,b,(empty),").ToArray());
        Assert.Equal(new[] { "c=1", "a=2" }, new EscapedStringSplitter(";", "\\\\").Split("c=1;a=2").ToArray());
    }

    [Fact]
    public void FlatXmlMapsAreReadBackAndTheReaderMovesToTheNextElement()
    {
        var sw = new StringWriter();
        using (var writer = XmlWriter.Create(sw))
        {
            writer.WriteStartElement("model");
            writer.WriteStartElement("eventTypes");
            new Dictionary<long, string> { { 1, "Start" }, { 22, "A & B" } }.WriteToFlatXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("eventAttributes");
            writer.WriteEndElement();
            writer.WriteStartElement("caseAttributes");
            new Dictionary<long, string> { { 5, "Region" } }.WriteToFlatXml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        using var reader = XmlReader.Create(new StringReader(sw.ToString()));
        // ReadFromFlatXml starts on the container element and leaves the reader on the next
        // sibling, so the next read can start at once; an empty container gives an empty map.
        reader.ReadToFollowing("eventTypes");
        var eventTypes = new Dictionary<long, string>().ReadFromFlatXml(reader);
        Assert.Equal("eventAttributes", reader.Name);
        var eventAttributes = new Dictionary<long, string>().ReadFromFlatXml(reader);
        Assert.Equal("caseAttributes", reader.Name);
        // Static call form of the same extension method.
        var caseAttributes = Functions.ReadFromFlatXml(new Dictionary<long, string>(), reader);

        Assert.Equal(new Dictionary<long, string> { { 1, "Start" }, { 22, "A & B" } }, eventTypes);
        Assert.Empty(eventAttributes);
        Assert.Equal("Region", caseAttributes[5]);
    }

    [Fact]
    public void EnumCheckTakesDefinedValuesAndRangeCheckTheSpan()
    {
        Assert.False(3.IsInEnum<Gapped>());
        // 3 is not a defined member, but it lies between the smallest value 1 and the largest
        // value 4; 0 and 5 lie outside that span.
        Assert.True(Functions.IsInEnumRange<Gapped>(3));
        Assert.True(4.IsInEnum<Gapped>());
        Assert.False(Functions.IsInEnumRange<Gapped>(0));
        Assert.False(Functions.IsInEnumRange<Gapped>(5));
    }

    [Fact]
    public void DurationStatisticsGiveMeanMedianAndDeviation()
    {
        // For 10, 1, 3 and 2, the mean is 16/4 = 4 and the median is (2+3)/2 = 2.5. The deviation
        // is sqrt((36+9+1+4)/4) = sqrt(12.5), a population deviation; the fourth entry equals the
        // mean here.
        var stats = Functions.CalculateDurationStatistics(new[] { 10d, 1, 3, 2 });

        Assert.Equal(4, stats[0]);
        Assert.Equal(2.5, stats[1]);
        Assert.Equal(Math.Sqrt(12.5), stats[2], 10);
        Assert.Equal(stats[0], stats[3]);
        // An empty input gives four zeros rather than NaN.
        Assert.Equal(new double[4], Functions.CalculateDurationStatistics(Array.Empty<double>()));
    }

    [Fact]
    public void PrettyListsStopAtTheLimitAndCountTheRest()
    {
        var ids = Enumerable.Range(1, 12).Select(item => (long)item).ToList();

        // With 0 and 0 passed, ten ids are listed and the format gets the count of the rest, 12 -
        // 10 = 2.
        Assert.Equal("1, 2, 3, 4, 5, 6, 7, 8, 9, 10, ...(2 more)", ids.ToPrettyString("...({0} more)", 0, 0));
        // A limit of 2 shows two ids formatted by the callback and reports the other 10.
        Assert.Equal("#1, #2, ...(10 more)", Functions.IdListToString(typeof(object), ids, "...({0} more)", (type, id) => "#" + id, 2));
        // The last argument wraps each item in quotes.
        Assert.Equal("\"a\", \"b\"", new[] { "a", "b" }.ToPrettyString("...({0} more)", 0, 5, "\""));
    }

    [Fact]
    public void MergedJsonTakesTheOverlayAndKeepsTheRest()
    {
        // Objects are merged key by key, so "a" stays, but the array "d" is replaced whole by [9]
        // rather than combined.
        var merged = JObject.Parse(Functions.MergeJson("{\"a\":1,\"b\":{\"c\":2,\"d\":[1,2]}}", "{\"b\":{\"c\":3,\"d\":[9]}}"));

        Assert.Equal(1, (int)merged["a"]);
        Assert.Equal(3, (int)merged["b"]["c"]);
        Assert.Equal(new[] { 9 }, merged["b"]["d"].ToObject<int[]>());
        // Null and empty inputs merge to an empty object.
        Assert.Equal("{}", Functions.MergeJson(null, ""));
    }

    [Fact]
    public void TrendPeriodsAreNamedFromTheirStart()
    {
        var start = new DateTime(2024, 11, 20);

        // Names come from the start moved by the index: one quarter from a mid-November start
        // falls in the next year's Q1, two months reach the next January, and one week is seven
        // days later.
        Assert.Equal("2025 Q1", TimeGroup.StartEndTimes.GetPeriodName(start, TimeGroup.TrendPeriodLevel.Quarter, 1));
        Assert.Equal("2025-01", TimeGroup.StartEndTimes.GetPeriodName(start, TimeGroup.TrendPeriodLevel.Month, 2));
        Assert.Equal("2024-11-27", TimeGroup.StartEndTimes.GetPeriodName(start, TimeGroup.TrendPeriodLevel.Week, 1));
    }
}
