/*
 * Hashes and checks passwords with PBKDF2, and makes random hexadecimal tokens.
 */
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// One-way password hashes: PBKDF2 with SHA-256 and a random salt, stored as "salt.hash".
/// </summary>
public class PasswordHasher
{
    private const int Iterations = 100_000;

    public string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Hash(password, salt))}";
    }

    public bool VerifyPassword(string password, string? passwordHash)
    {
        // A null hash, or one without exactly one dot, fails. FixedTimeEquals compares the bytes
        // without stopping early at the first difference.
        var parts = passwordHash?.Split('.');
        return parts is [var salt, var hash] &&
               CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(salt)), Convert.FromBase64String(hash));
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes give a 64-character lower-case hex string.
    /// </summary>
    public string Generate() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}
