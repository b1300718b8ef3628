using System.Data;

namespace Keykey.Models;

/// <summary>The unlocked vault: its table and the master password that Save encrypts with.</summary>
public sealed class Session
{
    public Session(DataTable table, string password)
    {
        Table = table;
        Password = password;
    }

    public DataTable Table { get; }
    public string Password { get; }
}
