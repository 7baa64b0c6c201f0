/*
 * Looks up users by type and key in the user database, creating them when absent and keeping the
 * stored username in step with the source. GetOrCreateUserAsync holds a lock keyed on the
 * formatted type and key for the whole lookup and save, and GetOrCreateUsersAsync calls it for one
 * source at a time. A new user is saved archived once the active user count has reached the
 * license limit. LockUserAsync stores an encrypted lock secret on an existing user.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Only non-archived users count toward the limit. The count is taken before the new user is
    /// saved, so it does not include that user.
    /// </summary>
    private async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false },
            cancellationToken).ConfigureAwait(false);

        var userCount = users.Length;
        var license = _licenseReader.GetLicense();
        // With no license the limit is 1, so only an empty database admits an active user. For
        // example, with MaximumUsers 5 and 5 active users, 5 < 5 is false and the new user is
        // archived.
        return userCount < (license?.MaximumUsers ?? 1);
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        using var __ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
            cancellationToken).ConfigureAwait(false);

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
            cancellationToken).ConfigureAwait(false);

        // SingleOrDefault throws if more than one user shares this type and key.
        var serverUser = users.SingleOrDefault();

        if (serverUser == null)
        {
            // This is an exact type match, so a subclass of ManicTimeUser falls through and is
            // created instead of rejected.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            using (Profiler.Task("CreateUser"))
            {
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                serverUser = ServerUser.CreateNew(
                    userSource.UserType,
                    userSource.UserKey,
                    userSource.Username ?? "",
                    userDetails?.Name ?? "",
                    userDetails?.Email);

                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                if (!isUserCountBelowLicenseLimit)
                    serverUser = serverUser.Archive();

                serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
            }

            // true marks a newly created user, false an existing one.
            return new GetOrCreateUserResult(serverUser, true);
        }

        // A null source username counts as empty. Only the username is refreshed; Name and UserKey
        // are written back unchanged.
        if (serverUser.Username != (userSource.Username ?? ""))
        {
            serverUser = await _userDatabase.SaveAsync(serverUser.Update(
                userSource.Username ?? "",
                serverUser.Name,
                serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(serverUser, false);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        var result = new List<ServerUser>();

        // Sources run sequentially and results keep input order. If any call throws, the list is
        // lost, but users already saved stay saved.
        foreach (var userSource in userSources)
        {
            var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            result.Add(user.ServerUser);
        }

        return result.ToArray();
    }

    public async Task<ServerUser?> LockUserAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();
        // An empty or null secret is rejected before any database access. An unknown user gives
        // null rather than an exception.
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");

        var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        if (serverUser is null)
            return null;

        var lockedUser = serverUser.Lock(
            manicTimeUser.LockSecret.Encrypt());

        return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
    }
}
