using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Finds windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>
    /// Find user based on full username.
    /// </summary>
    /// <param name="username">Username without domain.</param>
    /// <returns>Windows user.</returns>
    public WindowsUser? Find(string username)
    {
        var fullUsername = username.Contains('\\') || username.Contains('@')
            ? username
            : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";
        var account = new NTAccount(fullUsername);

        try
        {
            // The name is translated to a SID and then back to an account name, so the returned
            // Username is the form Windows reports, not the input text.
            var securityIdentifier = account.Translate(typeof(SecurityIdentifier));
            var user = FindByIdentityReference(securityIdentifier);

            return user;
        }
        catch (SystemException)
        {
            // the user must not exist or maybe its invalid format (has problematic chars?);
            return null;
        }
    }

    /// <summary>
    /// Find the domain account of that name.
    /// </summary>
    /// <param name="username">Username, with or without domain.</param>
    /// <returns>The account, or null if the domain has none.</returns>
    public ActiveDirectoryUser? GetByUsername(string? username)
    {
        if (string.IsNullOrEmpty(username))
        {
            return null;
        }

        try
        {
            using var principalContext = new PrincipalContext(ContextType.Domain);
            using var user = UserPrincipal.FindByIdentity(principalContext, username);
            return user is null
                ? null
                : new ActiveDirectoryUser(user.UserPrincipalName, $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{user.SamAccountName}",
                    user.DisplayName ?? user.Name, user.EmailAddress);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return null;
        }
    }

    /// <summary>
    /// Find windows user by security Id.
    /// </summary>
    /// <param name="securityIdentifier">Security Id to find user by.</param>
    /// <returns>Windows user.</returns>
    private WindowsUser? FindByIdentityReference(IdentityReference securityIdentifier)
    {
        try
        {
            var username = securityIdentifier.Translate(typeof(NTAccount));

            // The finder's own GetUserDetailsAsync is handed over so name and e-mail can be loaded
            // later by SID.
            return new WindowsUser(securityIdentifier.ToString(), username.Value, GetUserDetailsAsync);
        }
        catch (IdentityNotMappedException)
        {
            // A SID with no matching account gives null. Other exceptions propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// Find windows user by security Id.
    /// </summary>
    /// <param name="securityIdentifier">Security Id to find user by.</param>
    /// <returns>Windows user.</returns>
    public WindowsUser? FindBySecurityId(string securityIdentifier)
        => FindByIdentityReference(new SecurityIdentifier(securityIdentifier));

    /// <summary>
    /// Get user details asynchronously.
    /// </summary>
    /// <param name="securityIdentifier">User's securityId to get details for.</param>
    /// <param name="cancellationToken">To be checked for abort requests.</param>
    /// <returns>UserDetails or null if not found.</returns>
    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // Task.Run moves the blocking directory calls off the caller's thread. The token here only
        // prevents the work from starting if it is already cancelled.
        return Task.Run<UserDetails?>(
            // Use old AD because new doesn't support enough attributes
            // https://learn.microsoft.com/en-us/dotnet/api/system.directoryservices.accountmanagement.userprincipal.displayname?view=netframework-4.8.1
            () =>
            {
                    try
                    {
                        // Machine accounts are tried before the domain, and the first result
                        // carrying a name wins.
                        ContextType[] contexts =
                            [ContextType.Machine, ContextType.Domain];
                        foreach (var contextType in contexts)
                        {
                            // Cancellation is checked only between lookups, so a directory query
                            // already in progress runs to completion.
                            cancellationToken.ThrowIfCancellationRequested();
                            var details = GetUserDetails(securityIdentifier, contextType);
                            cancellationToken.ThrowIfCancellationRequested();
                            if (details?.Name is not null)
                            {
                                return details;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // This also catches the cancellation thrown above, so cancelling yields
                        // null rather than a cancelled task.
                        ApplicationLog.WriteError(e);
                    }

                    return null;
            },
            cancellationToken
        );
    }

    /// <summary>
    /// Get user details from specified context.
    /// </summary>
    /// <param name="securityIdentifier">User's security identifier.</param>
    /// <param name="contextType">Context to use.</param>
    /// <returns>User's details.</returns>
    [SupportedOSPlatform("windows")]
    private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
    {
        try
        {
            using var principalContext = new PrincipalContext(contextType);
            using var user = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
            if (user is not null)
            {
                // If DisplayName is null, the principal's Name is used instead. EmailAddress may
                // be null.
                return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress);
            }
        }
        catch (Exception e)
        {
            // A failing context is logged and yields null, so the loop moves on to the next
            // context.
            ApplicationLog.WriteError(e);
        }

        return null;
    }
}
