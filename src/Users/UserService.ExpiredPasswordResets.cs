/*
 * Clears stale password resets by loading every user, keeping those whose reset has expired, and
 * saving each one back with its reset removed.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using IDisposable performance = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);
        // The filter runs in memory over the full user list, and the saves are awaited one at a
        // time.
        foreach (ServerUser user in (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false))
                 .Where(IsPasswordResetExpired))
        {
            await _userDatabase.SaveAsync(
                    user.RemoveResetPassword(),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return;

        bool IsPasswordResetExpired(ServerUser a)
        {
            if (a.PasswordResetSecret is null)
            {
                return false;
            }

            // A reset secret with no recorded date counts as expired, so it is removed.
            if (a.PasswordResetDate.HasValue == false)
            {
                return true;
            }

            DateTime now = Clock.System.DateTimeNow();
            TimeSpan between = now.Subtract(a.PasswordResetDate.Value);

            // Strictly more than one day: a reset exactly 24 hours old is kept, while one 25 hours
            // old (about 1.04 days) is removed.
            if (between.TotalDays > 1)
            {
                return true;
            }

            return false;
        }
    }
}
