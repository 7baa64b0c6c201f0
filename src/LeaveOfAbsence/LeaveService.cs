/*
 * Removes users' leave data from OnDutySettings and LeaveRequests. LeaveService runs each delete
 * on a connection of its own. LeaveTypeDatabase's transactional methods run on the caller's
 * transaction, so they commit or roll back with the caller's other work. DeleteAllForTenantAsync
 * takes the user from IUserAccessor, so IUserAccessor must have a current User when it is called.
 */
using System.Data.Common;
using Dapper;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// The users' on-duty settings, and with their leave requests all their leave data.
/// </summary>
public class LeaveService(DapperDataConnection database)
{
    public Task DeleteOnDutySettings(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM OnDutySettings WHERE UserId = @userId", new { userId }, cancellationToken);

    /// <summary>
    /// Clears OnDutySettings rows whose UserId has no matching row in Users.
    /// </summary>
    public Task DeleteLocationSettingsOfNonExistingUsersAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE o FROM OnDutySettings o WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = o.UserId)", null, cancellationToken);

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM OnDutySettings WHERE UserId = @userId; DELETE FROM LeaveRequests WHERE UserId = @userId",
            new { userId }, cancellationToken);
}

/// <summary>
/// The users' leave requests. With multitenancy each user is their own tenant.
/// </summary>
public class LeaveTypeDatabase(DapperDataConnection database, IUserAccessor userAccessor)
{
    /// <summary>
    /// Runs on the transaction's connection, which BeginTransactionAsync leaves open, and passes
    /// the transaction so the delete happens inside it.
    /// </summary>
    public Task DeleteByUserIdAsync(DbTransaction transaction, int userId, CancellationToken cancellationToken) =>
        transaction.Connection!.ExecuteAsync(new CommandDefinition("DELETE FROM LeaveRequests WHERE UserId = @userId",
            new { userId }, transaction, cancellationToken: cancellationToken));

    public Task DeleteByNotExistentUsersAsync(DbTransaction transaction, CancellationToken cancellationToken) =>
        transaction.Connection!.ExecuteAsync(new CommandDefinition(
            "DELETE r FROM LeaveRequests r WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = r.UserId)",
            null, transaction, cancellationToken: cancellationToken));

    /// <summary>
    /// The user id comes from IUserAccessor, so only the current user's leave requests are removed.
    /// </summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM LeaveRequests WHERE UserId = @UserId", new { userAccessor.User.UserId }, cancellationToken);
}
