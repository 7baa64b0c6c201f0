/*
 * Deletes and lists rows of the AnnualLeaves table, one connection per call. A row with a null
 * UserId applies to all users. AffectedUsers turns that into a flag or a one-element id list.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leave allowances: one for a single user, or without a user for all users.
/// </summary>
public class AnnualLeaveDatabase(DapperDataConnection database)
{
    public Task DeleteAnnualLeaveByUserIdAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM AnnualLeaves WHERE UserId = @userId", new { userId }, cancellationToken);

    /// <summary>
    /// The UserId IS NOT NULL test keeps the all-users rows, because they have no user that could
    /// be missing.
    /// </summary>
    public Task DeleteAnnualLeavesOfNonExistentUsersAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE a FROM AnnualLeaves a WHERE a.UserId IS NOT NULL AND NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = a.UserId)",
            null, cancellationToken);

    public async Task<IEnumerable<AnnualLeave>> GetAllAsync(CancellationToken cancellationToken) =>
        await database.QueryAsync<AnnualLeave>("SELECT * FROM AnnualLeaves", null, cancellationToken).ConfigureAwait(false);

    public Task DeleteAsync(int id, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM AnnualLeaves WHERE Id = @id", new { id }, cancellationToken);
}

public class AnnualLeave
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public DateTime YearStart { get; set; }
    public DateTime YearEnd { get; set; }
    public decimal AnnualLeaveDays { get; set; }
    /// <summary>
    /// For example, UserId 7 gives AllUsers false and UserIds [7], and a null UserId gives AllUsers
    /// true and UserIds null.
    /// </summary>
    public AffectedUsers AffectedUsers => new(UserId is null, UserId is { } userId ? [userId] : null);
}

public record AffectedUsers(bool AllUsers, int[]? UserIds);
