/*
 * Small result, exception and helper types used by user operations.
 */
namespace Oblatix.ManicTime.Shared.Users;

public class GetOrCreateUserResult(ServerUser? serverUser, bool isNew, string? failReason = null)
{
    public ServerUser? ServerUser { get; } = serverUser;
    public bool IsNew { get; } = isNew;
    public string? FailReason { get; } = failReason;
}

public class UserNotFoundException() : Exception("User not found.");

public static class UserTypeAndKey
{
    /// <summary>
    /// For example, ("ManicTime", "ann") gives "ManicTime:ann".
    /// </summary>
    public static string Format(string userType, string userKey) => $"{userType}:{userKey}";
}

public static class UserExtensions
{
    /// <summary>
    /// Reads only the user's IsAdmin flag.
    /// </summary>
    public static bool IsAdministratorLocal(this ServerUser user) => user.IsAdmin;
}

/// <summary>
/// What the current user may do with another user.
/// </summary>
public enum ServerUserOperation
{
    Edit,
    Delete,
    Deactivate,
    Activate,
    ChangePassword,
    ApproveLeaveRequest
}
