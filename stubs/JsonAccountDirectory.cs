// Stand-in for the Windows directory (the machine's and the domain's accounts), which these
// machines don't have: the accounts are read from a JSON file that the setting
// Directory:AccountsFile names, each with its SID, account name (DOMAIN\name), display name and
// e-mail.
using System.Runtime.Versioning;
using System.Text.Json;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Stubs.Directory;

[SupportedOSPlatform("windows")]
public class JsonAccountDirectory(string accountsFile) : IWindowsUserFinder
{
    public record Account(string Sid, string AccountName, string? DisplayName, string? Email);

    private Account[] ReadAccounts() =>
        JsonSerializer.Deserialize<Account[]>(File.ReadAllText(accountsFile), JsonSerializerOptions.Web) ?? [];

    /// <summary>
    /// A name without a domain matches the part after the backslash.
    /// </summary>
    private Account? FindAccount(string? username) => ReadAccounts().FirstOrDefault(a =>
        string.Equals(a.AccountName, username, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(a.AccountName.Split('\\')[^1], username, StringComparison.OrdinalIgnoreCase));

    public ActiveDirectoryUser? GetByUsername(string? username) => FindAccount(username) is { } a
        ? new ActiveDirectoryUser(null, a.AccountName, a.DisplayName ?? a.AccountName, a.Email)
        : null;

    public WindowsUser? Find(string username) => ToWindowsUser(FindAccount(username));

    public WindowsUser? FindBySecurityId(string securityIdentifier) =>
        ToWindowsUser(ReadAccounts().FirstOrDefault(a => a.Sid == securityIdentifier));

    public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken) =>
        Task.FromResult(ReadAccounts().FirstOrDefault(a => a.Sid == securityIdentifier) is { } a
            ? new UserDetails(a.DisplayName, a.Email)
            : null);

    private WindowsUser? ToWindowsUser(Account? account) =>
        account is null ? null : new WindowsUser(account.Sid, account.AccountName, GetUserDetailsAsync!);
}
