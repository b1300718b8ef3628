/*
 * Checks the protected format's round trip, the magic check, and the two kinds of exception that
 * Decrypt throws.
 */
using System.Security.Cryptography;
using System.Text;
using Keykey.Services;
using Xunit;

namespace Keykey.Tests;

public class CryptoServiceTests
{
    [Fact]
    public void EncryptThenDecryptGivesTheTextBack()
    {
        // Non-ASCII letters and an emoji check that UTF-8 text survives encryption unchanged.
        const string text = "Service,Note\r\nCafé,\"ключ 🔑\"\r\n";
        byte[] data = CryptoService.Encrypt(text, "", "master");

        Assert.True(CryptoService.IsEncrypted(data));
        Assert.False(CryptoService.IsEncrypted(Encoding.UTF8.GetBytes(text)));
        Assert.Equal(text, CryptoService.Decrypt(data, "", "master"));
    }

    [Fact]
    public void DecryptWithWrongPasswordThrows()
    {
        byte[] data = CryptoService.Encrypt("Service\r\n", "", "master");

        Assert.Throws<CryptographicException>(() => CryptoService.Decrypt(data, "", "other"));
    }

    [Fact]
    public void DecryptRejectsPlainAndTruncatedData()
    {
        byte[] data = CryptoService.Encrypt("Service\r\n", "", "master");

        Assert.Throws<InvalidDataException>(() => CryptoService.Decrypt(Encoding.UTF8.GetBytes("Service\r\n"), "", "master"));
        // Sixty bytes keep the KKY1 magic but fall below the minimum of 4+16+16+16+32 = 84 bytes,
        // so the length check throws before any key derivation.
        Assert.Throws<InvalidDataException>(() => CryptoService.Decrypt(data.Take(60).ToArray(), "", "master"));
    }
}
