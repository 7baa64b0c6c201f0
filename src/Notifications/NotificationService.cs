/*
 * Deletes all notifications of one user, on a connection opened for that single command.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationService(DapperDataConnection database)
{
    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM Notifications WHERE UserId = @userId", new { userId }, cancellationToken);
}
