/*
 * Turns a secret into its stored form with the Sha256 string extension.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Auth;

public static class SecretHasher
{
    public static string Hash(string secret) => secret.Sha256();
}
