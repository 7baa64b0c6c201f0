/*
 * Removes a user's stored references, creates user sources, deactivates users and works out which
 * user-management operations a caller may perform on given users. On Windows it also reads the
 * unlocked members of every domain group from Active Directory. Reference removal runs two
 * deletions concurrently. Both permission queries load the server admin list and the license-limit
 * flag once and pass them to a per-user overload, so a batch of users costs two lookups rather
 * than two per user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(CancellationToken cancellationToken)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);

        // The current process identity must be a local administrator; otherwise the exception asks
        // for a server restart rather than continuing.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new ManicTimeServerException("Current user is not member of administrator group.",
                ExceptionAction.RestartServer);

        var domain = activeDirectorySettings.Value.DomainName;
        var username = activeDirectorySettings.Value.Username;
        var password = activeDirectorySettings.Value.Password;

        // Binds to the configured domain with explicit credentials; a GroupPrincipal with no
        // properties set acts as a query that matches every group.
        using var context = new PrincipalContext(ContextType.Domain, domain, username, password);
        using var searcher = new PrincipalSearcher(new GroupPrincipal(context));

        var groups = searcher.FindAll();

        // Members are expanded recursively through nested groups, and locked-out accounts are
        // dropped before any deduplication.
        var activeMembers = groups.OfType<GroupPrincipal>()
            .SelectMany(g => g.GetMembers(true).OfType<UserPrincipal>())
            .Select(u => new
            {
                u.DistinguishedName, u.SamAccountName, u.DisplayName, u.EmailAddress, u.UserPrincipalName, IsAccountLockedOut = u.IsAccountLockedOut()
            }).Where(x => x.IsAccountLockedOut == false).ToList();

        // A user in several groups appears once per group, so entries are first collapsed by
        // distinguished name, keeping the last one. They are then keyed by account name, with null
        // mapped to empty. Single throws if two distinct accounts share an account name ignoring
        // case, for example two different DNs that both have the account name jdoe.
        var activeDirectoryUsers = activeMembers
            .GroupBy(x => x.DistinguishedName, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.Last())
            .GroupBy(x => x.SamAccountName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, v => v.Single(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both deletions start together and WhenAll waits for both; if either fails, awaiting rethrows
    /// the first exception.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken) =>
        await Task.WhenAll(DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken),
            DeleteUserTimelinesAsync(user.Id, cancellationToken)).ConfigureAwait(false);

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var db = dapperDataConnection.GetDatabaseOrPanic();

        try
        {
            await db
                .ExecuteAsync(new CommandDefinition(
                    @"DELETE cwts FROM dbo.CustomWorkTimeSettings cwts WHERE cwts.User_ID = @userId",
                    new { userId },
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Any database error, including cancellation, surfaces as a server exception that
            // requests a restart, with the original error kept as the inner exception.
            throw new ManicTimeServerException("Could not delete custom work time settings for user.",
                ExceptionAction.RestartServer, e);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // Unlike the work-time deletion, errors from the stored procedure propagate unwrapped, and
        // its scalar result is discarded.
        await dapperDataConnection
            .ExecuteScalarAsync<int[]>(
                new CommandDefinition("EXEC [StorageProcedures].SSP_DeleteUserTimelines @userId",
                    new { userId },
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public IUserSource CreateUserSource(string username, string displayName = null, string password = null,
        string token = null, string cookieSecret = null, string lockSecret = null,
        string passwordResetSecret = null) =>
        new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // Loads the current admin list so the overload can check the user against it.
        var serverAdminUsers = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);

        return await DeactivateAsync(serverUser, serverAdminUsers, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var admins = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);
        var adminLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // Results are keyed by user id, so duplicate ids in the input make ToDictionary throw.
        return users.ToDictionary(user => user.Id,
            user => GetAllowedOperationsAsync(user, admins, currentUserId, adminLimit));
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var admins = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);
        var adminLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var operationsAllowed = GetAllowedOperationsAsync(user, admins, currentUserId, adminLimit);
        // True only when the requested operation is in the set computed for this user.
        return operationsAllowed.Contains(serverUserOperation);
    }
}
