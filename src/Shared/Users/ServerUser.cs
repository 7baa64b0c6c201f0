namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A stored user, one row of the Users table. Every change returns a new copy; the database
/// stores it through <see cref="IUserDatabase.SaveAsync"/>. Id, Name and FullName are other names
/// of UserId and DisplayName.
/// </summary>
public sealed record ServerUser
{
    public int UserId { get; init; }
    public int Id => UserId;
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string FullUsername { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? Name => DisplayName;
    public string FullName { get => DisplayName ?? ""; init => DisplayName = value; }
    public string? Email { get; init; }
    public UserSourceType Source { get; init; }
    public bool IsAdmin { get; init; }
    public bool Enabled { get; init; } = true;
    public bool Archived { get; init; }
    public bool Deleted { get; init; }
    public int? PrimaryTeamId { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public string? TimeZoneId { get; init; }
    public DateTime Created { get; init; }

    /// <summary>
    /// A new, not yet stored user, by default a directory user.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName,
        string? email = null, string? password = null, string? token = null, string? cookieSecret = null,
        string? lockSecret = null, UserSourceType source = UserSourceType.ActiveDirectory) => new()
    {
        UserType = userType,
        UserKey = userKey,
        Username = username,
        FullUsername = username,
        DisplayName = displayName,
        Email = email,
        Password = password,
        Token = token,
        CookieSecret = cookieSecret,
        LockSecret = lockSecret,
        Source = source,
        Created = DateTime.UtcNow
    };

    /// <summary>
    /// A new user for a source that signed in under the given authentication type; Windows
    /// authentication makes it a directory user.
    /// </summary>
    public static ServerUser FromIUserSource(string authenticationType, IUserSource source, UserDetails? details) =>
        CreateNew(source.UserType, source.UserKey, source.Username ?? "", details?.Name ?? source.Username ?? "",
            details?.Email, source: authenticationType == AppAuthenticationType.Windows
                ? UserSourceType.ActiveDirectory
                : UserSourceType.MSSQL);

    /// <summary>
    /// Archived users are kept but not counted against the licence.
    /// </summary>
    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => Archive();

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Update(string? username, string? name, string userKey) =>
        Update(username, name, userKey, Email);

    public ServerUser Update(string? username, string? displayName, string userKey, string? email) =>
        this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email };

    /// <summary>
    /// Sets the new password, token and cookie secret, and ends a pending reset.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        this with
        {
            Password = passwordHash, Token = token, CookieSecret = cookieSecret,
            PasswordResetSecret = null, PasswordResetDate = null
        };

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) =>
        ResetPassword(password, token, cookieSecret);

    public ServerUser ForgetPassword(string secretHash, DateTime date) =>
        this with { PasswordResetSecret = secretHash, PasswordResetDate = date };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
        this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret, LockSecret = null };

    public ServerUser SetMailError(string mailError) => this with { MailError = mailError };

    /// <summary>
    /// Takes the name and e-mail the directory returned; what it did not return stays.
    /// </summary>
    public ServerUser WithUserDetails(UserDetails details) =>
        this with { DisplayName = details.Name ?? DisplayName, Email = details.Email ?? Email };
}
