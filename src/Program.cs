/*
 * Asks for the master password until the vault loads, then runs the main window on a Session of
 * the table and that password; cancelling the prompt exits.
 */
using System.Data;
using System.Security.Cryptography;
using Keykey.Forms;
using Keykey.Models;
using Keykey.Services;

namespace Keykey;

public static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // With no vault file, Load returns an empty table for any password, so the password chosen
        // here becomes the master password at the first Save.
        bool firstRun = !File.Exists(VaultService.FilePath);
        DataTable? table = null;
        string password = "";
        while (table is null)
        {
            using var prompt = firstRun
                ? new PasswordPrompt("Keykey", "Choose a master password:", confirm: true)
                : new PasswordPrompt("Keykey", "Master password:");
            if (prompt.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            try
            {
                table = VaultService.Load(prompt.Password);
                // The password is kept only once Load succeeds, so the Session never gets a
                // password the vault rejected.
                password = prompt.Password;
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
            {
                MessageBox.Show("Wrong password, or the vault file is damaged.", "Keykey");
            }
        }

        Application.Run(new MainForm(new Session(table, password)));
    }
}
