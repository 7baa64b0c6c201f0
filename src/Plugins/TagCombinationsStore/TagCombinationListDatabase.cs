/*
 * Deletes users' tag combination lists in three ways: by user id, for users missing from Users, or
 * for the current tenant. Each call runs one command on its own connection.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// The users' tag combination lists. With multitenancy each user is their own tenant.
/// </summary>
public class TagCombinationListDatabase(DapperDataConnection database, IUserAccessor userAccessor)
{
    public Task DeleteAllTagCombinationListsByUserId(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM TagCombinationLists WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteTagCombinationListsOfNonExistentUsers(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE l FROM TagCombinationLists l WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = l.UserId)",
            null, cancellationToken);

    /// <summary>
    /// The tenant is the user that IUserAccessor reports, so this deletes only that user's lists.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        DeleteAllTagCombinationListsByUserId(userAccessor.User.UserId, cancellationToken);
}
