namespace Keykey.Models;

/// <summary>An entry of the vault; its property names are the table's column names.</summary>
public sealed class Account
{
    public string Service { get; set; } = "";
    public string Who { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Security { get; set; } = "";
    public string Note { get; set; } = "";
}
