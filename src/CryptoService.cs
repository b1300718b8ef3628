using System.Security.Cryptography;
using System.Text;

namespace Keykey.Services;

/// <summary>
/// The protected CSV (.kky) format: "KKY1", a 16-byte salt, a 16-byte IV, the AES-256-CBC
/// ciphertext of the UTF-8 text, then an HMAC-SHA256 tag over all of that and the associated data.
/// </summary>
public static class CryptoService
{
    private const int SaltSize = 16, IvSize = 16, TagSize = 32;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("KKY1");

    public static bool IsEncrypted(byte[] data) => data.Take(Magic.Length).SequenceEqual(Magic);

    public static byte[] Encrypt(string plainText, string associatedData, string password)
    {
        var salt = new byte[SaltSize];
        var iv = new byte[IvSize];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
            rng.GetBytes(iv);
        }

        var (aesKey, macKey) = DeriveKeys(password, salt);
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(aesKey, iv);
        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] body = [.. Magic, .. salt, .. iv, .. encryptor.TransformFinalBlock(plain, 0, plain.Length)];
        return [.. body, .. Tag(macKey, body, associatedData)];
    }

    /// <summary>
    /// Throws InvalidDataException for data that is not in the format, and CryptographicException
    /// when the tag does not match (a wrong password or changed bytes).
    /// </summary>
    public static string Decrypt(byte[] data, string associatedData, string password)
    {
        int header = Magic.Length + SaltSize + IvSize;
        if (!IsEncrypted(data) || data.Length < header + 16 + TagSize)
        {
            throw new InvalidDataException("Not a protected Keykey file.");
        }

        byte[] salt = data.Skip(Magic.Length).Take(SaltSize).ToArray();
        byte[] iv = data.Skip(Magic.Length + SaltSize).Take(IvSize).ToArray();
        byte[] body = data.Take(data.Length - TagSize).ToArray();
        var (aesKey, macKey) = DeriveKeys(password, salt);
        if (!Tag(macKey, body, associatedData).SequenceEqual(data.Skip(body.Length)))
        {
            throw new CryptographicException("Wrong password, or the file is damaged.");
        }

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(aesKey, iv);
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, header, body.Length - header));
    }

    private static (byte[] AesKey, byte[] MacKey) DeriveKeys(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, 100000, HashAlgorithmName.SHA256);
        byte[] keys = kdf.GetBytes(64);
        return (keys.Take(32).ToArray(), keys.Skip(32).ToArray());
    }

    private static byte[] Tag(byte[] macKey, byte[] body, string associatedData)
    {
        using var hmac = new HMACSHA256(macKey);
        return hmac.ComputeHash([.. body, .. Encoding.UTF8.GetBytes(associatedData)]);
    }
}
