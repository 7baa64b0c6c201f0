using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with a user: nobody deletes, deactivates or approves the leave of
/// themselves; an archived user comes back only while the licence has room; passwords are set here
/// only for built-in accounts under the built-in authentication.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation> { ServerUserOperation.Edit };
        if (user.UserId != currentUserId)
        {
            operations.UnionWith([ServerUserOperation.Delete, ServerUserOperation.ApproveLeaveRequest]);
            if (!user.Archived)
                operations.Add(ServerUserOperation.Deactivate);
        }

        if (user.Archived && isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Activate);
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
            operations.Add(ServerUserOperation.ChangePassword);
        return operations;
    }
}

/// <summary>
/// Builds the operations of many users with one builder, each user once.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
{
    private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _operations = [];

    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        if (!_operations.TryGetValue(user.UserId, out var operations))
            _operations[user.UserId] = operations = builder.Build(user);
        return operations;
    }

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}
