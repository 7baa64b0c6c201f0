/*
 * Finds the other users whom the current user may act on as a team manager.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

/// <summary>
/// A team manager may view the members of the teams they manage.
/// </summary>
public class TeamMembersChecker(DapperDataConnection database, IUserAccessor userAccessor)
{
    private static readonly Operation[] ManagerOperations = [Operation.ViewUsers];

    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation,
        CancellationToken cancellationToken)
    {
        // Any operation other than ViewUsers gives no users.
        if (!ManagerOperations.Contains(operation))
            return [];

        // Lists each member of every team the current user manages once, leaving out the current
        // user.
        return await database.QueryAsync<TeamMember>(
            "SELECT DISTINCT m.UserId FROM UserTeams m JOIN TeamManagers t ON t.TeamId = m.TeamId" +
            " WHERE t.UserId = @userId AND m.UserId <> @userId",
            new { userId = userAccessor.User.UserId }, cancellationToken).ConfigureAwait(false);
    }
}
