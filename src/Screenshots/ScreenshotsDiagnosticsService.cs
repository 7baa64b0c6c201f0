/*
 * Deletes screenshot rows for one user, or for all users that no longer exist in Users.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The stored screenshots of each user.
/// </summary>
public class ScreenshotsDiagnosticsService(DapperDataConnection database)
{
    public Task DeleteUserSpecificDataAsync(int userId, CancellationToken cancellationToken) =>
        DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken);

    public Task DeleteDataOfNonExistingUsersAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE s FROM Screenshots s WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = s.UserId)", null, cancellationToken);

    /// <summary>
    /// int.Parse throws FormatException for text that is not an integer, before any SQL runs. The
    /// column is then compared against the number.
    /// </summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM Screenshots WHERE UserId = @userId", new { userId = int.Parse(userId) }, cancellationToken);
}
