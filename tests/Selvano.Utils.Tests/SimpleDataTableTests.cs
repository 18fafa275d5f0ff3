/*
 * Tests SimpleDataTable, a named table with caption-labelled columns and rows of objects. The
 * tests cover lookup by caption, sorting, union of tables, renaming, binary serialization with or
 * without compression, CSV export and import, and the per-cell conversions behind them. Most tests
 * start from the three rows built by Table, where one Value is null, so sorting and serialization
 * must deal with nulls.
 */
using System.Globalization;
using Selvano.Utils;
using Xunit;

namespace Selvano.Utils.Tests;

public class SimpleDataTableTests
{
    /// <summary>
    /// Value holds an int, a null and a double, so sorting and serialization see mixed numeric
    /// types.
    /// </summary>
    private static SimpleDataTable Table()
    {
        var table = new SimpleDataTable("t");
        table.AddColumn("Name");
        table.AddColumn("Value");
        table.AddRow("b", 2);
        table.AddRow("a", null);
        table.AddRow("c", 1.5);
        return table;
    }

    [Fact]
    public void ColumnsAndRowsAreAddressedByCaption()
    {
        var table = Table();
        Assert.Equal(new[] { "Name", "Value" }, table.ColumnLabels);
        Assert.Equal(1, table.GetColumnIndex("Value"));
        Assert.Null(table.GetColumnIndex("Missing"));
        // The second argument makes the lookup case-insensitive; without it, "name" does not match
        // "Name".
        Assert.Equal(0, table.GetColumnIndex("name", true));
        Assert.Null(table.GetColumnIndex("name"));
        Assert.Equal(3, table.Rows.Count);
    }

    [Fact]
    public void OrderByColumnsPutsNullsFirstAndComparesMixedNumbers()
    {
        // Ascending on Value puts the null row "a" first, then 1.5 before 2 even though one is a
        // double and the other an int; descending gives "b", "c", "a", with the null last.
        var sorted = Table().OrderByColumns(new[] { 1 }, new[] { true });
        Assert.Equal(new object[] { "a", "c", "b" }, sorted.Rows.Select(r => r[0]));
        var descending = Table().OrderByColumns(new[] { 1 }, new[] { false });
        Assert.Equal(new object[] { "b", "c", "a" }, descending.Rows.Select(r => r[0]));
    }

    [Fact]
    public void AddUnionAllMatchesColumnsByName()
    {
        var first = Table();
        var second = new SimpleDataTable();
        second.AddColumn("Value");
        second.AddColumn("Extra");
        second.AddRow(7, "x");

        // The second table's columns are matched by name: Value lands at index 1, the missing Name
        // becomes null and Extra is dropped; row 3 holds second's row.
        var union = first.AddUnionAll(new List<SimpleDataTable> { first, second });
        Assert.Equal(new[] { "Name", "Value" }, union.ColumnLabels);
        Assert.Equal(new object[] { null, 7 }, union.Rows[3]);

        // With true, columns that the first table lacks are appended, and rows without them get
        // null there.
        var all = first.AddUnionAll(new List<SimpleDataTable> { first, second }, true);
        Assert.Equal(new[] { "Name", "Value", "Extra" }, all.ColumnLabels);
        Assert.Equal(new object[] { "b", 2, null }, all.Rows[0]);
        Assert.Equal(new object[] { null, 7, "x" }, all.Rows[3]);
    }

    [Fact]
    public void RenameColumnRefusesAnExistingName()
    {
        var table = Table();
        // Renaming returns false, without throwing, when the new name is taken or the old name
        // does not exist.
        Assert.False(table.RenameColumn("Name", "Value"));
        Assert.False(table.RenameColumn("Missing", "Other"));
        Assert.True(table.RenameColumn("Name", "Title"));
        // The {0} in the format receives each current caption.
        table.RenameAllColumns("src_{0}");
        Assert.Equal(new[] { "src_Title", "src_Value" }, table.ColumnLabels);
    }

    [Fact]
    public void SerializeAndDeserializeKeepValuesAndDates()
    {
        var table = Table();
        var time = new DateTime(2024, 2, 29, 13, 45, 10, DateTimeKind.Utc);
        table.AddRow("d", time);
        foreach (var compress in new[] { false, true })
        {
            using var stream = new MemoryStream();
            // Serialize returns the stream it wrote to, so its position can be reset inline before
            // reading back; both sides must get the same compress flag.
            table.Serialize(stream, compress).Position = 0;
            var copy = SimpleDataTable.Deserialize(stream, compress);
            Assert.Equal(table.ColumnLabels, copy.ColumnLabels);
            Assert.Equal("t", copy.Name);
            // The UTC DateTime and the null cell survive both the plain and the compressed form.
            Assert.Equal(time, copy.Rows[3][1]);
            Assert.Null(copy.Rows[1][1]);
            Assert.Equal(1.5, copy.Rows[2][1]);
        }
    }

    [Fact]
    public void ExportAsCsvQuotesSeparatorsAndQuotes()
    {
        var table = new SimpleDataTable();
        table.AddColumn("A");
        table.AddColumn("B");
        table.AddRow("x,y", "say \"hi\"");
        table.AddRow(null, 0.5);
        // Cells that contain the separator or a quote are quoted, with inner quotes doubled; a
        // null cell writes nothing, and lines end in CRLF.
        Assert.Equal("A,B\r\n\"x,y\",\"say \"\"hi\"\"\"\r\n,0.5\r\n", table.ExportAsCsv(true));
        // A semicolon also triggers quoting, and a DateTime is formatted with the given format
        // string.
        Assert.Equal("\"a;b\"", SimpleDataTable.GetCsvCellValue("a;b", "yyyy"));
        Assert.Equal("2024", SimpleDataTable.GetCsvCellValue(new DateTime(2024, 1, 1), "yyyy"));
    }

    [Fact]
    public void SerializableCellValuesRoundTrip()
    {
        var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var span = TimeSpan.FromMinutes(90);
        Assert.Equal(time, SimpleDataTable.GetObjectFromSerializableCellValue(SimpleDataTable.GetSerializableCellValue(time)));
        Assert.Equal(span, SimpleDataTable.GetObjectFromSerializableCellValue(SimpleDataTable.GetSerializableCellValue(span)));
        // Dates are written in the round-trip "o" form with seven fractional digits and Z, and
        // doubles use "." as the decimal point.
        Assert.Equal("2020-05-06T07:08:09.0000000Z", SimpleDataTable.GetStringifiedValue(time));
        Assert.Equal("1.5", SimpleDataTable.GetStringifiedValue(1.5));
    }

    [Fact]
    public void CreateFromCsvReadsQualifiedCellsAndMapsRows()
    {
        // Reading starts at the second text line, which holds the header. Quoted cells keep the
        // delimiter and have their doubled quotes undone, and an empty trailing cell becomes null.
        var text = "skipped line\nName;When\n\"a;b\";\"2024-01-02\"\n\"say \"\"hi\"\"\";\n";
        var parameters = new Dictionary<string, string> { { "CSVDelimiter", ";" }, { "CSVStartImportFromLine", "2" }, { "CSVTimeFormat", "yyyy-MM-dd" } };
        var mapped = new List<int>();
        // The mapper runs once per data row and gets the row, its number counting from 1, and
        // CSVTimeFormat; it may rewrite cells in place, here turning When into a DateTime.
        var table = SimpleDataTable.CreateFromCsv(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), parameters,
            (row, number, format) => { mapped.Add(number); if (row[1] != null) row[1] = DateTime.ParseExact((string)row[1], format, CultureInfo.InvariantCulture); },
            null, 1);
        Assert.Equal(new[] { "Name", "When" }, table.ColumnLabels);
        Assert.Equal(new object[] { "a;b", new DateTime(2024, 1, 2) }, table.Rows[0]);
        Assert.Equal(new object[] { "say \"hi\"", null }, table.Rows[1]);
        Assert.Equal(new[] { 1, 2 }, mapped);

        parameters = new Dictionary<string, string> { { "CSVHeaderIncluded", "false" } };
        // Without a header, the given names label the first columns and any further column gets
        // "Column N"; a two-cell row with no names fails as a UserInputErrorOperation fault.
        var noHeader = SimpleDataTable.CreateFromCsv(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("c1,e1,t1,x\n")), parameters, null, new[] { "Case Name", "Event Type", "Start Time" }, 3);
        Assert.Equal(new[] { "Case Name", "Event Type", "Start Time", "Column 4" }, noHeader.ColumnLabels);
        Assert.IsType<FaultException<UserInputErrorOperation>>(Record.Exception(() =>
            SimpleDataTable.CreateFromCsv(new MemoryStream(System.Text.Encoding.UTF8.GetBytes("c1,e1\n")), parameters, null, null, 3)));
    }
}
