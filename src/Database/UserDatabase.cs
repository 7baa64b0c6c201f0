/*
 * Reads and writes users in the Users table through DapperDataConnection. GetAsync is the one
 * filtered query; the other getters build a UserDatabaseQuery for it, and rows marked Deleted are
 * never returned. SaveAsync inserts when UserId is 0 and otherwise rewrites every listed column.
 * UpdateAsync writes only the fields whose patch is set. CreateAsync builds a new user, saves it
 * through SaveAsync, and then stores the user's annual leaves with the new id.
 */
using Dapper;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The Users table, one column for each stored property of <see cref="ServerUser"/>.
/// </summary>
public class UserDatabase(DapperDataConnection database) : IUserDatabase
{
    /// <summary>
    /// These names build both the column list and the @ parameters, so each must match a ServerUser
    /// property that Dapper reads. UserId is left out: the insert gets it from the database, and
    /// the update uses it only in WHERE.
    /// </summary>
    private static readonly string[] Columns =
    [
        "UserType", "UserKey", "Username", "FullUsername", "DisplayName", "Email", "Source", "IsAdmin", "Enabled",
        "Archived", "Deleted", "PrimaryTeamId", "Password", "Token", "CookieSecret", "LockSecret",
        "PasswordResetSecret", "PasswordResetDate", "MailError", "TimeZoneId", "Created"
    ];

    private static readonly string InsertSql =
        $"INSERT INTO Users ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c))}); SELECT LAST_INSERT_ID();";

    /// <summary>
    /// Every listed column is written from the user record, so a save overwrites the whole row, not
    /// only the changed fields.
    /// </summary>
    private static readonly string UpdateSql =
        $"UPDATE Users SET {string.Join(", ", Columns.Select(c => $"{c} = @{c}"))} WHERE UserId = @UserId";

    /// <summary>
    /// Each filter can be switched off. IncludeArchived keeps archived rows, and a null UserType
    /// skips the type-and-key match. A null UserIds sets AllIds so the IN test is ignored, while
    /// the empty fallback array still gives Dapper a list to expand.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        database.QueryAsync<ServerUser>(
            "SELECT * FROM Users WHERE NOT Deleted AND (@IncludeArchived OR NOT Archived)" +
            " AND (@UserType IS NULL OR UserType = @UserType AND UserKey = @UserKey)" +
            " AND (@AllIds OR UserId IN @UserIds) ORDER BY UserId",
            new { query.IncludeArchived, query.UserType, query.UserKey, AllIds = query.UserIds is null, UserIds = query.UserIds ?? [] },
            cancellationToken);

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public Task<ServerUser[]> GetAllUsers() => GetAllUsersAsync(CancellationToken.None);

    /// <summary>
    /// SingleOrDefault gives null when the id matches no row that GetAsync returns, for example a
    /// user whose Deleted flag is set.
    /// </summary>
    public async Task<ServerUser?> FindByUserIdAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public Task<System.Data.Common.DbTransaction> BeginTransactionAsync() => database.BeginTransactionAsync();

    /// <summary>
    /// This removes the row itself, unlike the Deleted flag that GetAsync filters on. Rows in other
    /// tables that refer to this user are left as they are.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default) =>
        database.ExecuteAsync("DELETE FROM Users WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task<bool> IsUsernameTakenAsync(string username) =>
        database.ExecuteScalarAsync<bool>("SELECT EXISTS(SELECT 1 FROM Users WHERE Username = @username)", new { username }, CancellationToken.None);

    /// <summary>
    /// Directory users get the user type "Windows", the others are built-in accounts. Either way
    /// the key is the lower-cased user name.
    /// </summary>
    public async Task<ServerUser> CreateAsync(CreateUserParameters parameters, CancellationToken cancellationToken)
    {
        var userType = parameters.Source == UserSourceType.ActiveDirectory ? AppAuthenticationType.Windows : "ManicTime";
        // The key is lower-cased, which matches the lower-cased name that Basic sign-in looks
        // users up by. Created is stored in UTC.
        var user = await SaveAsync(ServerUser.CreateNew(userType, parameters.Username.ToLowerInvariant(), parameters.Username,
            parameters.FullName, parameters.Email, source: parameters.Source) with
        {
            IsAdmin = parameters.IsAdmin,
            Enabled = parameters.Enabled,
            FullUsername = parameters.FullUserName,
            TimeZoneId = parameters.TimeZoneId,
            Created = parameters.Created.UtcDateTime
        }, cancellationToken).ConfigureAwait(false);

        // This runs after SaveAsync because it needs the new UserId. Dapper runs the insert once
        // for each element of the sequence, so a null or empty leave list inserts nothing.
        await database.ExecuteAsync(
            "INSERT INTO AnnualLeaves (UserId, YearStart, YearEnd, AnnualLeaveDays) VALUES (@UserId, @YearStart, @YearEnd, @AnnualLeaveDays)",
            (parameters.AnnualLeaves ?? []).Select(a => new { user.UserId, a.YearStart, a.YearEnd, a.AnnualLeaveDays }),
            cancellationToken).ConfigureAwait(false);
        return user;
    }

    /// <summary>
    /// Writes the fields whose patch is set; the column names are fixed here, the values are
    /// parameters.
    /// </summary>
    public async Task<UpdateUserResult> UpdateAsync(UpdateUserParameters parameters, CancellationToken cancellationToken)
    {
        // Set adds a column only when its patch is present and IsSet, so a null or unset patch
        // leaves that column unchanged. A set patch whose Value is null writes NULL.
        var columns = new List<string>();
        var values = new DynamicParameters(new { parameters.UserId });
        void Set<T>(string column, Patch<T>? patch)
        {
            if (patch is not { IsSet: true }) return;
            columns.Add($"{column} = @{column}");
            values.Add(column, patch.Value);
        }

        Set("Username", parameters.Username);
        Set("DisplayName", parameters.FullName);
        Set("Email", parameters.Email);
        Set("Enabled", parameters.Enabled);
        Set("PrimaryTeamId", parameters.PrimaryTeamId);

        // With no column set, no SQL runs. The row count is what the UPDATE affected, so both an
        // empty patch and an unknown UserId give NotUpdated.
        var rows = columns.Count == 0
            ? 0
            : await database.ExecuteAsync($"UPDATE Users SET {string.Join(", ", columns)} WHERE UserId = @UserId", values, cancellationToken).ConfigureAwait(false);
        return new UpdateUserResult(rows == 0 ? UpdateUserOutcome.NotUpdated : UpdateUserOutcome.Updated);
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // UserId 0 marks an unsaved user. The id returned by the insert goes onto a copy of the
        // record, and the passed record keeps 0.
        if (user.UserId == 0)
        {
            return user with { UserId = await database.ExecuteScalarAsync<int>(InsertSql, user, cancellationToken).ConfigureAwait(false) };
        }

        // Updates return the passed record as it is, because no value is read back from the
        // database.
        await database.ExecuteAsync(UpdateSql, user, cancellationToken).ConfigureAwait(false);
        return user;
    }
}
