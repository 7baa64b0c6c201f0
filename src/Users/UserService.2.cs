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
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        var serverUser = await GetUserAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);

        // If the user is unknown, this returns null and no reset secret is stored.
        if (serverUser is null)
            return null;

        var userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName);

        var passwordResetSecret = serverUser.PasswordResetSecret;

        const string passwordResetLinkChars =
            "0123456789ABCDEFGHIJLKMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        // The upper bound is exclusive, so the target length is 10 to 19 characters. The existing
        // secret is kept as a prefix and only extended. If it is already that long or longer, it
        // is stored unchanged.
        var length = RandomNumberGenerator.GetInt32(10, 20);

        while (passwordResetSecret.Length < length)
            passwordResetSecret += passwordResetLinkChars[RandomNumberGenerator.GetInt32(passwordResetLinkChars.Length)];

        // Only this second user source carries the secret, so it is the one that gets persisted.
        userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName, passwordResetSecret: passwordResetSecret);

        await SetPasswordResetSecretAsync(userSource, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        var serverUser = await GetUserAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);

        // A reset goes ahead only while a non-blank reset secret is stored. Null tells the caller
        // there is no pending reset.
        if (string.IsNullOrWhiteSpace(serverUser.PasswordResetSecret))
            return null;

        var userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName);
        userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName, passwordResetSecret: serverUser.PasswordResetSecret);

        await ResetPasswordAsync(userSource, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }

    public async Task<ServerUser>
        ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken)
    {
        var serverUser = await GetUserAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);

        // Same rule as the normal reset: without a stored secret, nothing is changed and null is
        // returned.
        if (string.IsNullOrWhiteSpace(serverUser.PasswordResetSecret))
            return null;

        var userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName);
        userSource = CreateUserSource(manicTimeUser.Username, manicTimeUser.DisplayName, passwordResetSecret: serverUser.PasswordResetSecret);

        await ResetPasswordHardAsync(userSource, cancellationToken).ConfigureAwait(false);

        return serverUser;
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var win = WindowsIdentity.GetCurrent();
        var principle = new WindowsPrincipal(win);

        // Directory access needs the process to run as an administrator. Otherwise this throws
        // with a request to restart the server.
        if (!principle.IsInRole(WindowsBuiltInRole.Administrator))
            throw new ManicTimeServerException("Current user is not member of administrator group.",
                ExceptionAction.RestartServer);

        var domain = activeDirectorySettings.Value.DomainName;
        var username = activeDirectorySettings.Value.Username;
        var password = activeDirectorySettings.Value.Password;

        using var context = new PrincipalContext(ContextType.Domain, domain, username, password);
        using var searcher = new PrincipalSearcher(new GroupPrincipal(context));

        var result = searcher.FindAll();

        // GetMembers(true) expands nested groups, so a user in several groups appears several
        // times. Locked-out accounts are dropped.
        var enumerable = result.OfType<GroupPrincipal>()
            .SelectMany(g => g.GetMembers(true).OfType<UserPrincipal>())
            .Select(u => new
            {
                u.DistinguishedName, u.SamAccountName, u.DisplayName, u.EmailAddress, u.UserPrincipalName, IsAccountLockedOut = u.IsAccountLockedOut()
            }).Where(x => x.IsAccountLockedOut == false).ToList();

        // Duplicates by distinguished name collapse to the last entry. A null SamAccountName is
        // keyed as empty. Single throws if two different accounts share a SamAccountName, compared
        // case-insensitively.
        var activeDirectoryUsers = enumerable
            .GroupBy(x => x.DistinguishedName, StringComparer.OrdinalIgnoreCase)
            .Select(s => s.Last())
            .GroupBy(x => x.SamAccountName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, v => v.Single(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both deletes run concurrently. If either one fails, the returned task faults.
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
            // Any database failure is wrapped with a request to restart the server.
            throw new ManicTimeServerException("Could not delete custom work time settings for user.",
                ExceptionAction.RestartServer, e);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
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
        var serverAdminUsers = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);

        return await DeactivateAsync(serverUser, serverAdminUsers, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var activeUsers = await GetUsersAsync(cancellationToken).ConfigureAwait(false);

        var serverAdminsTask = GetServerAdminsAsync(cancellationToken);

        var secureSettingsTask = securityService
            .GetSecureSettingsAsync([SecureSettings.UserCountLicense],
                cancellationToken);

        // Both tasks are awaited first, so the Result reads below are already complete and do not
        // block.
        await Task.WhenAll(secureSettingsTask, serverAdminsTask).ConfigureAwait(false);

        var serverAdminCount = serverAdminsTask.Result.Count();

        var licenseLimit = secureSettingsTask.Result[SecureSettings.UserCountLicense];

        const int defaultLimit = 5;
        // If the licence value is missing or not an integer, the limit defaults to 5. Server
        // admins do not count against the limit.
        var limit = licenseLimit.HasValue && int.TryParse(licenseLimit, out var parsedLimit)
            ? parsedLimit - serverAdminCount
            : defaultLimit - serverAdminCount;

        // Admins are subtracted from both sides, so the result equals activeUsers < licence.
        // Example: licence 10, 2 admins, 7 active users gives 5 < 8, which is true.
        var currentUserCount = activeUsers.Length - serverAdminCount;
        return currentUserCount < limit;
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var admins = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);
        // The admin list and the licence check are fetched once and shared by every user in the
        // batch.
        var adminLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        return users.ToDictionary(user => user.Id,
            user => GetAllowedOperationsAsync(user, admins, currentUserId, adminLimit));
    }

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var admins = await GetServerAdminsAsync(cancellationToken).ConfigureAwait(false);
        // Both lookups are repeated on every call, so each check reads the current admins and
        // licence count.
        var adminLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var operationsAllowed = GetAllowedOperationsAsync(user, admins, currentUserId, adminLimit);
        return operationsAllowed.Contains(serverUserOperation);
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        // The new address is passed on to a verification email here; nothing else in this method
        // stores it.
        await SendVerificationEmailAsync(userId, email, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        var removeAllExpiredResets = CommandDefinition.ForProcedure(
            "[StorageProcedures].[SSP_RemoveAllExpiredPasswordResets]",
            null,
            cancellationToken: cancellationToken);

        var db = await dapperDataConnection.GetOpenDatabaseConnectionAsync(cancellationToken).ConfigureAwait(false);

        await db.ExecuteAsync(removeAllExpiredResets).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        var setMailError = new CommandDefinition(
            "EXEC [StorageProcedures].SSP_SetMailError @userId, @mailError",
            new { userId, mailError },
            cancellationToken: cancellationToken);

        var db = await dapperDataConnection.GetOpenDatabaseConnectionAsync(cancellationToken).ConfigureAwait(false);

        await db.ExecuteAsync(setMailError).ConfigureAwait(false);
    }
}
