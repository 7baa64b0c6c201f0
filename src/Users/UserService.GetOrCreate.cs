/*
 * Finds or registers the server user for an external user source, sets up password-reset state,
 * and works out which operations a caller may perform on listed users. Users are matched by user
 * type plus user key. GetOrCreateAsync uses GetAsync for the lookup and runs the license-limit
 * check only before creating a user. Both creation and the operations query read the
 * authentication type from a snapshot of global app settings.
 */
using Oblatix.ManicTime.Server.Auth;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateAsync"))
        {
            // Try to get user from database
            var user = await GetAsync(userSource, cancellationToken).ConfigureAwait(false);
            // An existing match returns before the license check, so users who already exist can
            // still sign in once the limit is reached.
            if (user != null)
                return new GetOrCreateUserResult(user, isNew: false);

            // When the limit is reached, the result has a null user and a fail reason instead of
            // an exception.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                return new GetOrCreateUserResult(null, isNew: false, failReason: "User license limit reached.");

            // Create new user
            var userDetails = await userSource.GetUserDetails(cancellationToken);
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The new user is built from the source's identity, the details it fetched and the
            // current authentication type.
            user = ServerUser.FromIUserSource(authenticationType, userSource, userDetails);

            var newUser = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);

            // There could be a race condition. Check whether there are 2 or more users with same SID.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            // Picks the row with the earliest Created value, which decides which concurrent
            // request keeps its row.
            var firstUserWithThisSid = users.OrderByDescending(a => a.Created).MinBy(a => a.Created);
            // Only the earliest row counts as newly created. A losing concurrent request removes
            // the row it just saved and returns the earlier user with isNew false.
            if (firstUserWithThisSid?.UserId == newUser.UserId)
                return new GetOrCreateUserResult(newUser, isNew: true);

            // Another request's row came first, so only this request's own row is deleted.
            if (firstUserWithThisSid != null)
            {
                await _userDatabase.DeleteAsync(newUser.UserId, cancellationToken).ConfigureAwait(false);
                return new GetOrCreateUserResult(firstUserWithThisSid, isNew: false);
            }

            // Reached only if the re-query finds no row at all; the just-saved user is then
            // reported as new.
            System.Diagnostics.Debug.Fail("Unlikely event. There should be at least 1 user.");
            return new GetOrCreateUserResult(newUser, isNew: true);
        }
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
            var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one row matches, for example while duplicates
            // from concurrent creation still exist.
            return users.SingleOrDefault();
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            // A reset needs both a secret and a date.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                throw new ArgumentException("ForgetPassword arguments are missing.");

            var query = UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
            var existingUser = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            // Unknown users and users with a lock secret get null, with no change saved.
            if (existingUser == null || !string.IsNullOrEmpty(existingUser.LockSecret))
                return null;

            // Only a hash of the reset secret is passed on to the user record.
            var user = existingUser.ForgetPassword(SecretHasher.Hash(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            return user;
        }
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        // The authentication type and license state are computed once and shared by the builder
        // for every user.
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        // Keyed by UserId; ToDictionary throws if two users share an id.
        return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.Build(a));
    }
}
