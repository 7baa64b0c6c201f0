using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Sha256 is a one-way hash. Encrypt and Decrypt use AES with the server key from the settings,
/// which the start hands to <see cref="UseServerKey"/>.
/// </summary>
public static class SecretExtensions
{
    private static byte[] _key = [];

    public static void UseServerKey(string serverKey) => _key = SHA256.HashData(Encoding.UTF8.GetBytes(serverKey));

    public static string Sha256(this string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string Encrypt(this string value)
    {
        using var aes = Aes.Create();
        aes.Key = _key;
        var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. encrypted]);
    }

    public static string Decrypt(this string value)
    {
        var data = Convert.FromBase64String(value);
        using var aes = Aes.Create();
        aes.Key = _key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }
}
