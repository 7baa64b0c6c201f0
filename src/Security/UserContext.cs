using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditTimelines,
    EditScreenshotsSettings,
    CreateSetup,
    ViewUsers
}

/// <summary>
/// The operations a user context may perform. An administrator's token authorizes every
/// operation, anyone else's none.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static AuthorizationToken NotSet { get; } = new(new HashSet<Operation>());

    public static AuthorizationToken For(ServerUser user) =>
        new(user.IsAdministratorLocal() ? Enum.GetValues<Operation>().ToHashSet() : new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Not authorized to {operation}.");
    }
}

/// <summary>
/// Who the code runs as: the user, what they may do and their settings scope.
/// </summary>
public class UserContext(ServerUser user, AuthorizationToken token, SettingsScope settingsScope)
{
    public ServerUser User { get; } = user;
    public AuthorizationToken Token { get; } = token;
    public SettingsScope SettingsScope { get; } = settingsScope;
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Runs the code until the result is disposed as the given context.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The current user context flows with the async call; a scope puts the previous one back when it
/// is disposed.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User ?? throw new InvalidOperationException("There is no current user.");
    public AuthorizationToken Token => Current.Value?.Token ?? AuthorizationToken.NotSet;
    public SettingsScope SettingsScope => Current.Value?.SettingsScope ?? SettingsScopes.Global;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        return new Scope(previous);
    }

    private sealed class Scope(UserContext? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
