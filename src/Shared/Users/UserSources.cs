using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Someone who can become a <see cref="ServerUser"/>: a Windows account or a built-in account.
/// The members after GetUserDetailsAsync have defaults for sources that carry no such data.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);

    Task<UserDetails?> GetUserDetails(CancellationToken cancellationToken) =>
        GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

    LeaveSettings? LeaveSettings => null;
    bool Enabled => true;
    string FullUserName => Username;
    string FullName => Username;
    string? TimeZoneId => null;
    string? Email => null;

    UserSourceType UserSourceType =>
        UserType == AppAuthenticationType.Windows ? UserSourceType.ActiveDirectory : UserSourceType.MSSQL;
}

/// <summary>
/// Where a user's account lives. The member name is written into renamed user names.
/// </summary>
public enum UserSourceType
{
    ActiveDirectory = 0,
    MSSQL = 1
}

public static class AppAuthenticationType
{
    public const string Windows = "Windows";
}

public record LeaveSettings(DateTime YearStart, DateTime YearEnd, decimal AnnualLeaves);

public record UserDetails(string? Name, string? Email);

/// <summary>
/// A built-in account, signed in with a user name (an e-mail address) and password. Its key is
/// the lower-cased user name.
/// </summary>
public class ManicTimeUser(string username, string? displayName, string? password, string? token,
    string? cookieSecret, string? lockSecret, string? passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string FullName => DisplayName ?? Username;
    public string Email => Username;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; set; }

    public bool ValidateEmail() =>
        MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(FullName, Email));
}
