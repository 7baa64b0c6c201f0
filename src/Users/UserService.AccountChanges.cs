/*
 * Creates, deactivates and edits users through _userDatabase, and checks whether an operation is
 * allowed on a user. Creation and the permission check both ask IsUserCountBelowLicenseLimitAsync.
 * When the licence limit has been reached, a new user is still stored, but archived. Every change
 * builds a new ServerUser value and saves that, and callers get back the saved copy.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> CreateUserAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var step = Profiler.Task();

        // Any missing field fails the call before anything is encrypted or stored.
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Username) ||
            !manicTimeUser.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // The null-forgiving operator rests on the IsNullOrEmpty check above, and only the
        // encrypted lock secret goes into the user.
        var encryptedLockSecret = manicTimeUser.LockSecret!.Encrypt();
        var newUser = ServerUser.CreateNew("ManicTime", manicTimeUser.UserKey, manicTimeUser.Username,
            manicTimeUser.DisplayName, null, null,
            null, null, encryptedLockSecret, UserSourceType.MSSQL);

        // A full licence does not refuse the user. The account is saved archived instead of
        // active.
        var canAddUser = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        if (!canAddUser)
        {
            newUser = newUser.Archive();
        }

        var saveResult = await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
        return saveResult;
    }

    public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The user is looked up again by type and key, and SingleOrDefault throws if more than one
        // stored user matches.
        ServerUser[] existingUsers = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
            cancellationToken).ConfigureAwait(false);
        ServerUser? existingUser = existingUsers.SingleOrDefault();
        // When no stored user matches, null is returned rather than an exception.
        if (existingUser == null)
            return null;

        // The stored copy is deactivated and saved, so changes made only to the serverUser
        // argument are not written.
        ServerUser saveResult = await _userDatabase.SaveAsync(existingUser.Deactivate(), cancellationToken).ConfigureAwait(false);
        return saveResult;
    }

    public async Task<bool> CanCurrentUserApproveLeaveRequestAsync(
        int currentUserId,
        ServerUser user,
        ServerUserOperation serverUserOperation,
        CancellationToken cancellationToken)
    {
        // The allowed operations depend on the current authentication type, the caller's id and
        // whether the licence still has room.
        var authType = _globalAppSettings.GetSnapshot().AuthenticationType();
        bool licenseAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        UsersAllowedOperationsBuilder usersOperationBuilder = new(
            new UserAllowedOperationsBuilder(authType, currentUserId, licenseAllowed));

        // Gives true only when the requested operation is in the set the builder allows for that
        // user. The operation passed in can be any ServerUserOperation, not only leave approval.
        bool isAllowed = usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);

        return isAllowed;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var step = Profiler.Task();
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false))
            .SingleOrDefault();

        if (user == null)
            throw new NotFoundException(
                $"User with id {userId} could not be found.");

        // For "ManicTime" users the e-mail is passed as both the first and third arguments of
        // Update, with Name between them. StartTests shows that the new e-mail then works as the
        // sign-in name. "Windows" users keep their username, display name and key and get the
        // e-mail as the fourth argument. Any other type throws.
        user = user.UserType switch {
            "ManicTime" => user.Update(email, user.Name, email),
            "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
            _ => throw new UserNotFoundException()
        };
        
        // Users with a password keep it, but get a new token and cookie secret, each the SHA-256
        // of a freshly generated token.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, token: _tokenGenerator.Generate().Sha256(),
                cookieSecret: _tokenGenerator.Generate().Sha256());
        }

        // CancellationToken.None means the save is not cancelled once the user has been changed,
        // even if the caller's token is.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }
}
