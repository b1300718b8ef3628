/*
 * Tests CsvService: the round trip of quoted and multi-line values, skipping of deleted rows,
 * header mapping by name, and rejected input.
 */
using System.Data;
using Keykey.Services;
using Xunit;

namespace Keykey.Tests;

public class CsvServiceTests
{
    [Fact]
    public void WriteThenParseKeepsSpecialValuesAndSkipsDeletedRows()
    {
        var table = CsvService.Parse("");
        table.Rows.Add("a,b", "say \"hi\"", "", "", "", "", "", "line1\nline2", "", "");
        table.Rows.Add("gone");
        table.AcceptChanges();
        // AcceptChanges makes the row Unchanged, so Delete marks it Deleted instead of removing
        // it, and Write must skip it.
        table.Rows[1].Delete();

        var back = CsvService.Parse(CsvService.Write(table));

        Assert.Equal(CsvService.Columns, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        var row = Assert.Single(back.Rows.Cast<DataRow>());
        Assert.Equal("a,b", row["Service"]);
        Assert.Equal("say \"hi\"", row["URL"]);
        Assert.Equal("line1\nline2", row["Note"]);
    }

    [Fact]
    public void ParseMapsHeaderByNameAndLeavesMissingColumnsEmpty()
    {
        // Headers are trimmed and matched ignoring case; the blank line is skipped and Extra fills
        // no column.
        var table = CsvService.Parse(" password ,SERVICE,Extra\r\n\r\nsecret,Mail,x\n");

        var row = Assert.Single(table.Rows.Cast<DataRow>());
        Assert.Equal("Mail", row["Service"]);
        Assert.Equal("secret", row["Password"]);
        Assert.Equal(DBNull.Value, row["Created"]);
    }

    /// <summary>
    /// The first case leaves a quote open; the second has a header that names no known column.
    /// </summary>
    [Theory]
    [InlineData("Service\r\n\"open")]
    [InlineData("Name,Site\r\nMail,x")]
    public void ParseRejectsDamagedText(string text)
    {
        Assert.Throws<InvalidDataException>(() => CsvService.Parse(text));
    }
}
