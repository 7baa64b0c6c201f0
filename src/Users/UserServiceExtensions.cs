using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Extensions to <see cref="IUserService"/>.
/// </summary>
public static class UserServiceExtensions
{
    /// <summary>
    /// Returns the authorized user operations for the specified user.
    /// </summary>
    /// <param name="userService">User service to use.</param>
    /// <param name="user">The authorized user by whom an operation was performed.</param>
    /// <param name="currentUserId">User Id of the user performing the operation.</param>
    /// <param name="cancellationToken">To be checked for abort requests.</param>
    /// <returns>Authorized user operations.</returns>
    /// <seealso cref="ServerUserOperation"/>
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        // Wraps the one user in a single-element batch so the batch overload decides the
        // operations.
        var allowedOperations = await userService
            .GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken)
            .ConfigureAwait(false);
        // Single() throws unless the batch result holds exactly one entry. Its value is this
        // user's set of operations.
        return allowedOperations.Single().Value;
    }
}
