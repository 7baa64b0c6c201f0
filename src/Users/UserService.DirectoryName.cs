/*
 * Refreshes a stored user's username, display name and email from Windows account details under
 * Windows authentication. It saves only when a value differs.
 */
using System.Security.Principal;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <inheritdoc />
    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(UpdateNameFromActiveDirectory));
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var windowsUser = authenticationType == AppAuthenticationType.Windows
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;
        // Non-Windows authentication, or a key that matches no account, leaves the user unchanged.
        if (windowsUser is null)
        {
            return;
        }

        // Details are null when the lookup fails or runs past 30 seconds.
        var details = await windowsUser
            .GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken)
            .ConfigureAwait(false);

        // A null name or email never counts as a change and keeps the stored value. A differing
        // username alone still triggers a save.
        if (
            details?.Name is not null && user.DisplayName != details.Name
            || user.Username != windowsUser.Username
            || details?.Email is not null && user.Email != details.Email)
        {
            await _userDatabase.SaveAsync(
                    user.Update(
                        windowsUser.Username,
                        details?.Name ?? user.DisplayName,
                        user.UserKey,
                        details?.Email ?? user.Email),
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
