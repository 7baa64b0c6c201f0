/*
 * Applies three kinds of update to user records, each wrapped in a profiler scope and each
 * persisted through the user database. A mail error is recorded only on a ManicTime user with a
 * lock secret. A ManicTime user is unlocked only when the supplied lock secret matches the stored
 * one. User details are refreshed from a Windows user lookup.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken) {
        using var _ = Profiler.Task();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if the query returns more than one user for the id.
        var user = users.SingleOrDefault();

        if (user == null) {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        if (user.UserType != "ManicTime") {
            throw new InvalidOperationException("Invalid user type");
        }

        // Only users holding a lock secret qualify, the same field UnlockUserAsync checks before
        // unlocking.
        if (string.IsNullOrEmpty(user.LockSecret)) {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(ManicTimeUser manicUser, CancellationToken cancellationToken) {
        using var _ = Profiler.Task();

        if (string.IsNullOrEmpty(manicUser.LockSecret) || string.IsNullOrEmpty(manicUser.Password)
            || string.IsNullOrEmpty(manicUser.Token) || string.IsNullOrEmpty(manicUser.CookieSecret)) {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(manicUser.UserType, manicUser.UserKey),
            cancellationToken).ConfigureAwait(false);
        var dbUser = users.SingleOrDefault();

        // A missing user, a missing stored secret and a wrong secret all return null, so callers
        // cannot tell which case occurred.
        if (dbUser == null || dbUser.LockSecret == null) {
            return null;
        }

        // The stored secret is kept encrypted and is decrypted here to compare with the plaintext
        // value supplied.
        if (dbUser.LockSecret.Decrypt() != manicUser.LockSecret) {
            return null;
        }

        // The password is hashed while the token and cookie secret are encrypted before the
        // unlocked user is saved and returned.
        var passwordHash = _passwordHasher.HashPassword(manicUser.Password);
        var token = manicUser.Token.Encrypt();
        var cookieSecret = manicUser.CookieSecret.Encrypt();

        dbUser = dbUser.Unlock(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(dbUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken) {
        using var _ = Profiler.Task();

        // Users are processed one at a time, so an exception stops the remaining updates.
        foreach (var user in users) {
            await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken)
                .ConfigureAwait(false);
        }
    }

#pragma warning disable CA1416 // Validate platform compatibility
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken) {
        using var _ = Profiler.Task();

        var details = await _windowsUserFinder.GetUserDetailsAsync(user.UserKey, cancellationToken);

        // Users with no details found are left unsaved.
        if (details == null) {
            return;
        }

        await _userDatabase.SaveAsync(user.WithUserDetails(details), cancellationToken)
            .ConfigureAwait(false);
    }
}
