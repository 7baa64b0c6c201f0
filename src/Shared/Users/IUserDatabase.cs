using System.Data.Common;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The Users table.
/// </summary>
public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
    Task<ServerUser[]> GetAllUsers();
    Task<ServerUser?> FindByUserIdAsync(int userId, CancellationToken cancellationToken = default);
    Task<DbTransaction> BeginTransactionAsync();
    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
    Task<bool> IsUsernameTakenAsync(string username);
    Task<ServerUser> CreateAsync(CreateUserParameters parameters, CancellationToken cancellationToken);
    Task<UpdateUserResult> UpdateAsync(UpdateUserParameters parameters, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts a new user (UserId 0) or updates a stored one, and returns the stored user.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
}

/// <summary>
/// Which users <see cref="IUserDatabase.GetAsync"/> returns. All returns every user, archived ones
/// included; users marked deleted are never returned.
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public int[]? UserIds { get; init; }

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
        this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };
}

public record CreateUserParameters(bool IsAdmin, bool Enabled, string Username, string FullUserName, string FullName,
    string? TimeZoneId, string? Email, DateTimeOffset Created, UserSourceType Source, AnnualLeave[]? AnnualLeaves);

/// <summary>
/// Changes to one user: a null patch leaves that field as it is.
/// </summary>
public record UpdateUserParameters(int UserId, Patch<string?>? Username, Patch<string?>? FullName,
    Patch<string?>? Email, Patch<bool>? Enabled, Patch<int?>? PrimaryTeamId);

public record Patch<T>(bool IsSet, T Value);

public record UpdateUserResult(UpdateUserOutcome Outcome);

public enum UpdateUserOutcome
{
    Updated,
    NotUpdated
}
