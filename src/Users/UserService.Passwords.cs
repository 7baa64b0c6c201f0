/*
 * Handles username clean-up and password resets for server users. RenameDuplicateUsernames loads
 * every user, groups usernames without regard to case, and keeps one user per group. Under Windows
 * authentication the kept user is the one whose key matches the Windows lookup; otherwise it is
 * the first in the group. Every other user in the group is renamed with an "_old" suffix. The two
 * reset methods find one user by type and key, hash the new password, strip spaces from the token
 * and cookie secret, and save the result. Only ResetPasswordAsync also requires a matching reset
 * secret.
 */
using Autofac;
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    ///     This method has side affects
    /// </summary>
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RenameDuplicateUsernames"))
        {
            // All users are loaded in one call, and the duplicate search then runs in memory.
            ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
            // Find duplicate usernames
            var duplicates = users
                .Where(x => x.Username != null)
                .GroupBy(x => x.Username!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToArray()).Where(v => v.Value.Length > 1);
            // Only groups with more than one member reach here. For example, "Bob" and "bob" fall
            // into one group, and users with a null Username are left out.
            foreach (var (username, duplicatedUsers) in duplicates)
            {
                // The Windows lookup is made only when the authentication type is "Windows";
                // otherwise windowsUser stays null and the first user is kept.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.Find(username) : null;
                // If no duplicate shares the Windows user's key, this falls back to the first
                // user. SingleOrDefault throws if two duplicates share that key.
                var activeUser = windowsUser != null ? duplicatedUsers.SingleOrDefault(x => x.UserKey == windowsUser.UserKey) ?? duplicatedUsers[0] : duplicatedUsers[0];
                var index = 0;
                foreach(var duplicateUser in duplicatedUsers.Where(u=>u.UserId!=activeUser.UserId))
                {
                    // Each renamed user keeps its own casing, and the index restarts for every
                    // group. For "Bob", "bob" and "BOB" with "Bob" kept, the others become
                    // "bob_old" and "BOB_old1".
                    var newName = $"{duplicateUser.Username}_old{(index == 0 ?"" : index)}";
                    await _userDatabase.SaveAsync(duplicateUser.Update(newName,duplicateUser.DisplayName,duplicateUser.UserKey), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {duplicateUser.UserId} renamed from { duplicateUser.Username} to {newName}.");
                    index = index + 1;
                }
            }
        }

    }

 

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordAsync"))
        {
            // A null or empty value throws instead of returning null, which is reserved for an
            // unknown user or a wrong secret.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                    || string.IsNullOrEmpty(manicTimeUser.Password)
                    || string.IsNullOrEmpty(manicTimeUser.Token)
                    || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPassword arguments are missing.");
            }
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

            // If the type-and-key query matches more than one user, SingleOrDefault throws; if it
            // matches none, user is null.
            var user = users.SingleOrDefault();
            // The stored secret, with spaces removed, must equal the hash of the supplied secret.
            // A missing secret, a mismatch or an unknown user all return the same null.
            if (user?.PasswordResetSecret == null
                    || user.PasswordResetSecret.RemoveSpaces() != SecretHasher.Hash(manicTimeUser.PasswordResetSecret))
            {
                return null;
            }

            // Only the hash reaches the user record, never the plain password.
            var newPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            var token = manicTimeUser.Token.RemoveSpaces();
            var cookie = manicTimeUser.CookieSecret.RemoveSpaces();

            ServerUser newUser = user.ResetPassword(newPassword, token, cookie);
            return await _userDatabase
                .SaveAsync(newUser, cancellationToken)
                .ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Follows the same path as ResetPasswordAsync but needs no reset secret, so any matched user
    /// gets a new password, token and cookie.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ResetPasswordHardAsync"))
        {
            if (string.IsNullOrEmpty(manicTimeUser.Password)
                    || string.IsNullOrEmpty(manicTimeUser.Token)
                    || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            {
                throw new ArgumentException("ResetPasswordHard arguments are missing.");
            }
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false);

            // SingleOrDefault throws here too if more than one user matches the type and key.
            var user = users.SingleOrDefault();
            if (user == null)
            {
                return null;
            }
            var newPassword = _passwordHasher.HashPassword(manicTimeUser.Password);

            var token = manicTimeUser.Token.RemoveSpaces();

            var cookie = manicTimeUser.CookieSecret.RemoveSpaces();

            ServerUser newUser = user.ResetPasswordHard(newPassword, token, cookie);
            return await _userDatabase
                .SaveAsync(newUser, cancellationToken)
                .ConfigureAwait(false);
        }
    }

}
