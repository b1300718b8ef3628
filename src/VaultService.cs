using System.Data;

namespace Keykey.Services;

/// <summary>The vault: the table kept as one protected CSV file, encrypted with the master password.</summary>
public static class VaultService
{
    public static string FilePath { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Keykey", "vault.kky");

    public static void Save(DataTable table, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, CryptoService.Encrypt(CsvService.Write(table), "", password));
    }

    /// <summary>The saved table, or a new empty one when there is no vault file yet.</summary>
    public static DataTable Load(string password) =>
        CsvService.Parse(File.Exists(FilePath) ? CryptoService.Decrypt(File.ReadAllBytes(FilePath), "", password) : "");
}
