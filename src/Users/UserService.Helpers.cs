using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private Task<ServerUser> UpdateAsync(ServerUser user) => _userDatabase.SaveAsync(user, CancellationToken.None);

    /// <summary>
    /// Loads the user of the source, applies the change and stores the result.
    /// </summary>
    private async Task<ServerUser> UpdateAsync(IUserSource userSource, Func<ServerUser, ServerUser> update,
        CancellationToken cancellationToken)
    {
        var user = await GetAsync(userSource, cancellationToken).ConfigureAwait(false) ?? throw new UserNotFoundException();
        return await _userDatabase.SaveAsync(update(user), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The server's first user becomes its administrator.
    /// </summary>
    private async Task<bool> ShouldBeAdmin(IUserSource userSource, CancellationToken cancellationToken) =>
        (await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false)).Length == 0;

    /// <summary>
    /// The administrators who are neither archived nor deleted.
    /// </summary>
    private async Task<ServerUser[]> GetServerAdminsAsync(CancellationToken cancellationToken) =>
        (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false))
        .Where(user => user.IsAdministratorLocal())
        .ToArray();

    /// <summary>
    /// The last administrator can't be deactivated.
    /// </summary>
    private async Task<ServerUser> DeactivateAsync(ServerUser serverUser, ServerUser[] serverAdmins, CancellationToken cancellationToken)
    {
        if (IsLastAdmin(serverUser, serverAdmins))
            throw new InvalidOperationException("The last server administrator can't be deactivated.");

        return await _userDatabase.SaveAsync(serverUser.Deactivate(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The builder's operations, less deleting and deactivating the last administrator.
    /// </summary>
    private IReadOnlySet<ServerUserOperation> GetAllowedOperationsAsync(ServerUser user, ServerUser[] serverAdmins,
        int currentUserId, bool isUserCountBelowLicenseLimit)
    {
        var operations = new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId,
            isUserCountBelowLicenseLimit).Build(user).ToHashSet();
        if (IsLastAdmin(user, serverAdmins))
            operations.ExceptWith([ServerUserOperation.Delete, ServerUserOperation.Deactivate]);
        return operations;
    }

    private static bool IsLastAdmin(ServerUser user, ServerUser[] serverAdmins) =>
        serverAdmins is [var onlyAdmin] && onlyAdmin.UserId == user.UserId;
}
