/*
 * Works out which users the current user may see. The all-users method calls the filtering method
 * with a null id list, which means no id filter. With multitenancy enabled, only the current user
 * can ever be returned. Otherwise users are loaded from the user database. They are returned whole
 * when the token grants ViewUsers; if not, they are narrowed to the caller plus the users the team
 * members checker returns for ViewUsers.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

/// <summary>
/// Check if we can view users based on the admin privilege (or users that are in the same team).
/// The user has to have "ViewUsers" to see users in the same team.
/// </summary>
public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        var users = await GetUsersVisibleToCurrentUserAsync(userIdsToCheck: null, cancellationToken).ConfigureAwait(false);
        return users;
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // An empty id list returns an empty result with no lookup. A null list passes this check,
        // because null?.Length == 0 is false.
        if (userIdsToCheck?.Length == 0)
        {
            return [];
        }

        if (_multitenancySettings.Enabled)
        {
            // Example: ids [5, 7] with current user 7 return that user, [5] returns empty, and
            // null returns the current user.
            return userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                ? [_userAccessor.User]
                : [];
        }

        // A request for exactly the caller's own id skips both the database and the ViewUsers
        // check.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            // ordinary user can still look at their profile info
            return [_userAccessor.User];
        }

        var users = userIdsToCheck is null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        var otherUsersInSameTeamAsSelf = await _teamMembersChecker
            .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken)
            .ConfigureAwait(false);

        var returnUserIds = otherUsersInSameTeamAsSelf
            .Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        // The caller's own id is in the set, so their own record survives even without team
        // membership. The result keeps the database order.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
