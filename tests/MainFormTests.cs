/*
 * Tests the main window against its table: new and edited rows get date stamps in the FormatDate
 * pattern, and the grid's editor shows a multi-line note whole.
 */
using System.Globalization;
using Keykey.Forms;
using Keykey.Models;
using Keykey.Services;
using Xunit;

namespace Keykey.Tests;

public class MainFormTests
{
    /// <summary>
    /// Accepts only strings in the exact pattern that FormatDate writes; DBNull or any other text
    /// gives false.
    /// </summary>
    private static bool IsFormattedDate(object value) =>
        DateTime.TryParseExact(value as string, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    [Fact]
    public void GridEditsStampCreatedAndModified()
    {
        const string old = "2020-01-01 00:00:00";
        var table = CsvService.Parse($"Service,Created,Modified\r\nMail,{old},{old}\r\n");
        using var form = new MainForm(new Session(table, "master"));

        // A row from NewRow, even before it is added, is expected to have Created set and Modified
        // equal to it.
        var added = table.NewRow();
        Assert.True(IsFormattedDate(added["Created"]));
        Assert.Equal(added["Created"], added["Modified"]);

        var existing = table.Rows[0];
        existing["Username"] = "alice";
        Assert.Equal(old, existing["Created"]);
        // Editing a loaded row must keep its Created value and replace Modified with a new,
        // well-formed stamp.
        Assert.NotEqual(old, existing["Modified"]);
        Assert.True(IsFormattedDate(existing["Modified"]));
    }

    [Fact]
    public void InlineEditorShowsTheWholeMultiLineValue()
    {
        var table = CsvService.Parse("Note\r\n\"one\ntwo\"\r\n");
        using var form = new MainForm(new Session(table, "master"));
        form.Show();
        var grid = form.Controls[0].Controls.OfType<DataGridView>().Single();

        grid.CurrentCell = grid["Note", 0];
        grid.BeginEdit(false);

        Assert.Equal("one\ntwo", grid.EditingControl.Text);
    }
}
