/*
 * Saves a table to a temporary vault path and loads it back with the same password.
 */
using System.Data;
using Keykey.Services;
using Xunit;

namespace Keykey.Tests;

public class VaultServiceTests
{
    [Fact]
    public void SaveThenLoadGivesTheRowsBack()
    {
        // A random folder that does not exist yet makes Load return the empty ten-column table,
        // and Save must create the folder.
        VaultService.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "vault.kky");
        var empty = VaultService.Load("master");
        Assert.Equal(10, empty.Columns.Count);
        Assert.Equal(0, empty.Rows.Count);

        empty.Rows.Add("Mail", "", "", "alice");
        VaultService.Save(empty, "master");
        var loaded = VaultService.Load("master");

        Assert.Equal("alice", Assert.Single(loaded.Rows.Cast<DataRow>())["Username"]);
        Directory.Delete(Path.GetDirectoryName(VaultService.FilePath)!, true);
    }
}
