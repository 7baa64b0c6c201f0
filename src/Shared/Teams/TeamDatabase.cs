/*
 * Reads and changes team membership in Teams, UserTeams and TeamManagers, one connection per
 * command. GetAllAsync builds each Team and its members from a left join. Team.RemoveMember
 * returns a changed copy, and SaveAsync writes the list back by deleting members no longer listed
 * and inserting the rest.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams, their members (UserTeams) and their managers (TeamManagers).
/// </summary>
public class TeamDatabase(DapperDataConnection database)
{
    public Task DeleteUserTeamsByUserId(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM UserTeams WHERE UserId = @userId", new { userId }, cancellationToken);

    /// <summary>
    /// Clears UserTeams rows whose UserId has no matching row in Users. The TeamManagers method
    /// below does the same for managers.
    /// </summary>
    public Task DeleteUserTeamsOfNonExistentUsers(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE t FROM UserTeams t WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = t.UserId)", null, cancellationToken);

    public Task DeleteTeamManagerByUserId(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM TeamManagers WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task DeleteTeamManagersOfNonExistentUsers(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE t FROM TeamManagers t WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = t.UserId)", null, cancellationToken);

    /// <summary>
    /// The teams every new user joins.
    /// </summary>
    public async Task<IEnumerable<AutojoinTeam>?> GetAutojoinTeams(CancellationToken cancellationToken) =>
        await database.QueryAsync<AutojoinTeam>("SELECT Id AS TeamToJoinId FROM Teams WHERE AutoJoin", null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// INSERT IGNORE skips a team and user pair that already exists instead of failing.
    /// </summary>
    public Task AddUserTeam(int userId, int teamId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("INSERT IGNORE INTO UserTeams (TeamId, UserId) VALUES (@teamId, @userId)", new { teamId, userId }, cancellationToken);

    public async Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken)
    {
        // The left join keeps a team without members as one row with a null UserId.
        var members = await database.QueryAsync<(int TeamId, int? UserId)>(
            "SELECT t.Id, m.UserId FROM Teams t LEFT JOIN UserTeams m ON m.TeamId = t.Id", null, cancellationToken).ConfigureAwait(false);
        // OfType<int> drops those nulls, so such a team gets an empty member array. For example,
        // rows (1,5), (1,6), (2,null) give team 1 with members 5 and 6, and team 2 with none.
        return members.GroupBy(m => m.TeamId, m => m.UserId)
            .Select(g => new Team(g.Key, g.OfType<int>().Select(id => new TeamMember(id)).ToArray()));
    }

    /// <summary>
    /// Stores the team's member list as it is now.
    /// </summary>
    public async Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        var userIds = team.Members.Select(m => m.UserId).ToArray();
        // Removes the team's rows for users who are no longer in the member list.
        await database.ExecuteAsync("DELETE FROM UserTeams WHERE TeamId = @Id AND UserId NOT IN @userIds",
            new { team.Id, userIds }, cancellationToken).ConfigureAwait(false);
        // Dapper runs the insert once per member. Rows that already exist are skipped, so only new
        // members are added.
        await database.ExecuteAsync("INSERT IGNORE INTO UserTeams (TeamId, UserId) VALUES (@TeamId, @UserId)",
            userIds.Select(userId => new { TeamId = team.Id, UserId = userId }), cancellationToken).ConfigureAwait(false);
    }
}

public record AutojoinTeam(int TeamToJoinId);

public record TeamMember(int UserId);

public record Team(int Id, TeamMember[] Members)
{
    /// <summary>
    /// Returns a copy and leaves the original team unchanged. An id that is not a member leaves the
    /// list as it is.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}
