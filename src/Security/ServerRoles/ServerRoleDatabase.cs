/*
 * Removes a user from every server role by deleting all of the user's ServerRoleUsers rows.
 */
using Oblatix.ManicTime.Server.Database;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public class ServerRoleDatabase(DapperDataConnection database)
{
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM ServerRoleUsers WHERE UserId = @userId", new { userId }, cancellationToken);
}
