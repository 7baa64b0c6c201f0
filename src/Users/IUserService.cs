using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    /// <summary>
    /// What the current user may do with each of the users, by user id.
    /// </summary>
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The directory's accounts: Windows accounts on Windows, a stand-in elsewhere.
/// </summary>
public interface IWindowsUserFinder
{
    /// <summary>
    /// The directory account of that name, or null when there is none.
    /// </summary>
    ActiveDirectoryUser? GetByUsername(string? username);

    WindowsUser? Find(string username);
    WindowsUser? FindBySecurityId(string securityIdentifier);
    Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);
}

/// <summary>
/// A directory account: its logon name (user@domain), its DOMAIN\name, its display name and e-mail.
/// </summary>
public record ActiveDirectoryUser(string? LogonName, string FullUsername, string FullName, string? Email);
