// Stand-in for Obratia.Glimpse.Locations.Aliases.Encryption: reversible encryption of stored credentials.
using System.Security.Cryptography;
using System.Text;

namespace Obratia.Glimpse.Locations.Aliases;

/// <summary>AES with a fixed application key; the IV is stored in front of the cipher text.</summary>
public static class Encryption
{
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Obratia.Glimpse.Locations"));

    public static string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return plainText;
        }
        using var aes = Aes.Create();
        aes.Key = Key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    /// <summary>Text that was not written by <see cref="Encrypt"/> (e.g. typed into a settings file) comes back unchanged.</summary>
    public static string Decrypt(string cipherText)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return cipherText;
        }
        try
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            var ivLength = aes.BlockSize / 8;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength)));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return cipherText;
        }
    }
}
