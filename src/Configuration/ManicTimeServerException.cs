namespace Oblatix.ManicTime.Server.Configuration;

public enum ExceptionAction
{
    RestartServer
}

/// <summary>
/// A server failure, with what should be done about it.
/// </summary>
public class ManicTimeServerException : Exception
{
    public ManicTimeServerException(string message, ExceptionAction action) : base(message) => Action = action;

    public ManicTimeServerException(string message, ExceptionAction action, Exception innerException)
        : base(message, innerException) => Action = action;

    public ExceptionAction Action { get; }
}

/// <summary>
/// The directory the server reads accounts from, from appsettings.json.
/// </summary>
public class ActiveDirectorySettings
{
    public string DomainName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}
