using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// User that is authenticated by Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    /// <summary>
    /// Null when no lookup was supplied, in which case GetUserDetailsAsync returns null without
    /// calling anything.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

    /// <summary>
    /// Gets the user type.
    /// </summary>
    public string UserType => "Windows";

    /// <summary>
    /// Gets the user key.
    /// </summary>
    public string UserKey { get; }

    /// <summary>
    /// Gets the basic name.
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Create new instance.
    /// </summary>
    /// <param name="securityId">Security ID as string.</param>
    /// <param name="username"> Username.</param>
    /// <param name="getUserDetailsBySidAsync">Function to get user details.</param>
    public WindowsUser(string securityId, string username,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null!)
    {
        // The security ID string is kept as the key and is the value later passed to the details
        // lookup.
        UserKey = securityId;
        Username = username;
        _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
    }

    /// <summary>
    /// Create windows user.
    /// </summary>
    /// <param name="windowsIdentity">Windows identity to find user by.</param>
    /// <param name="getUserDetailsBySidAsync">Function to get user details.</param>
    /// <returns>Instance of <see cref="WindowsUser"/>.</returns>
    public static WindowsUser Create(WindowsIdentity windowsIdentity,
        Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
    {
        if (windowsIdentity == null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        // An anonymous identity has no security ID, so there would be no key to store.
        if (windowsIdentity.User == null)
        {
            throw new ArgumentException($"Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    /// <summary>
    /// Get user details asynchronously.
    /// </summary>
    /// <param name="timeout">Timeout after which the operation will not retry and cancel.</param>
    /// <param name="cancellationToken">To be checked for abort requests.</param>
    /// <returns>User's user details.</returns>
    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_getUserDetailsBySidAsync == null)
        {
            return null;
        }

        try
        {
            // The linked source ends the wait on either the caller's cancellation or the timeout,
            // whichever comes first.
            using var cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationTokenSource.CancelAfter(timeout);
            var task = _getUserDetailsBySidAsync(UserKey, cancellationTokenSource.Token);
            // WaitAsync only stops waiting. The lookup itself receives the same token and must
            // observe it to stop.
            await task.WaitAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            // The task has completed at this point, so Result does not block.
            return task.Result;
        }
        catch (Exception e)
        {
            // Any failure, including timeout and cancellation, is logged and reported as null, so
            // callers treat it as no details.
            ApplicationLog.WriteWarning("Failed to get user details (storing as null, can change later): " + e);

            return null;
        }
    }
}
