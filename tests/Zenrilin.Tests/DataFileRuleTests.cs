/*
 * Tests two pieces of data file import that run without a server: the CSV parser and the
 * field-type detector. CSV tests parse a literal text and then check its records, or call Validate
 * for the field-count rule. Detector tests build a header row plus data rows by hand and compare
 * each column's detected type and conversion errors.
 */
using Zenrilin.Models;
using Zenrilin.Specification;

namespace Zenrilin.Tests;

/// <summary>
/// The rules a data file import rests on: CSV parsing and field-type detection.
/// </summary>
public class DataFileRuleTests
{
    [Fact]
    public void QuotedFieldsKeepCommasQuotesAndLineBreaks()
    {
        // The header is followed by two records: one with a quoted comma and doubled quotes, and
        // one whose first quoted field holds a CRLF and whose second field is empty before the
        // newline.
        var records = new CsvParser("a,b\r\n\"x, y\",\"he said \"\"hi\"\"\"\n\"l1\r\nl2\",\n").Parse();
        Assert.Equal(["x, y", "he said \"hi\""], records[1]);
        // The CRLF inside quotes comes back as a bare "\n", and the trailing comma yields an empty
        // second field.
        Assert.Equal(["l1\nl2", ""], records[2]);
    }

    [Fact]
    public void ARecordWithAnotherFieldCountIsABadRecordWithItsLine()
    {
        var parser = new CsvParser("a,b\n1,2\n3\n");
        parser.Parse();
        // Validate runs only after Parse, and it throws on the first record whose field count
        // differs from the header's count of two.
        var bad = Assert.Throws<InconsistentFieldCountException>(parser.Validate).BadRecord;
        Assert.Equal(3, bad.LineNumber);
        Assert.Equal(["3"], bad.Record);
        Assert.Equal(["a", "b"], bad.FieldNames);
        // Validate on empty input throws without Parse having run.
        Assert.Throws<ApplicationException>(new CsvParser("").Validate);
        var blankLine = new CsvParser("a,b\n1,2\n\n3,4\n");
        // The blank line gives no record, so header, "1,2" and "3,4" make three records, and
        // Validate then passes.
        Assert.Equal(3, blankLine.Parse().Count);
        blankLine.Validate();
    }

    [Fact]
    public void EachColumnGetsTheNarrowestTypeAllItsValuesConvertTo()
    {
        var records = new List<string[]>
        {
            new[] { "n", "r", "b", "d", "t", "e" },
            new[] { "1", "1.5", "yes", "2026-01-02", "x", "" },
            new[] { "0", "2", "No", "3/4/2026", "2", "" },
        };
        // The 1 makes row 0 the header, as the field name "r" in the error below shows.
        var detector = new FieldTypeDetector(records, 1);
        // "t" mixes "x" with "2", and "e" holds only empty strings, so both fall back to Text.
        Assert.Equal([DataType.Integer, DataType.Real, DataType.Bool, DataType.Date, DataType.Text, DataType.Text], detector.Detect("en-US"));
        Assert.True(detector.AreColumnValuesDistinct(0));
        // Column 5 holds two empty strings, so its values repeat.
        Assert.False(detector.AreColumnValuesDistinct(5));
        // Forcing Integer on "r" fails only on "1.5", because "2" converts; the other columns get
        // their detected types back.
        var error = Assert.Single(detector.TryApplyFieldTypes([DataType.Integer, DataType.Integer, DataType.Bool, DataType.Date, DataType.Text, DataType.Text], "en-US"));
        Assert.Equal((1, 1, "r", "1.5"), (error.RecordIndex, error.FieldIndex, error.FieldName, error.Value));
    }
}
