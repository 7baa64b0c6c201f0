/*
 * Signs requests in from a Basic header against built-in ManicTime users and hands the found user
 * to the rest of the request. The handler decodes name:password, looks the user up by type and
 * lower-cased key, checks the account state and password, and stores the ServerUser in
 * HttpContext.Items. UserContextMiddleware reads that item and runs the rest of the request inside
 * a user context scope.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// HTTP Basic sign-in with a built-in account. A locked, disabled, archived or deleted account is
/// refused.
/// </summary>
public class BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, IUserDatabase userDatabase, PasswordHasher passwordHasher)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Basic";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // A missing header or a different scheme gives NoResult, so the request is neither signed
        // in nor refused here. The scheme comparison is case-sensitive.
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Scheme != SchemeName)
            return AuthenticateResult.NoResult();

        string[] credentials;
        try
        {
            // Splitting into at most two parts keeps any colon in the password: "ann:a:b" gives
            // name "ann" and password "a:b".
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("The credentials are not Base64.");
        }

        // Text without a colon gives one part, so user stays null and the sign-in fails.
        var user = credentials is [var name, _]
            ? (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", name.ToLowerInvariant()),
                Context.RequestAborted)).SingleOrDefault()
            : null;
        // A LockSecret that is not null counts as a locked account, whatever its value.
        if (user is null || user.LockSecret is not null || !user.Enabled || user.Archived ||
            !passwordHasher.VerifyPassword(credentials[1], user.Password))
            return AuthenticateResult.Fail("Wrong user name or password.");

        // UserContextMiddleware reads this item later in the same request.
        Context.Items[typeof(ServerUser)] = user;
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString())], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Sets the header that tells the client to answer with Basic credentials.
        Response.Headers.WWWAuthenticate = $"{SchemeName} realm=\"server\"";
        return base.HandleChallengeAsync(properties);
    }
}

/// <summary>
/// Runs the rest of the request as the signed-in user, in their settings scope.
/// </summary>
public class UserContextMiddleware(RequestDelegate next, IUserContextScopeFactory userContextScopeFactory)
{
    public async Task Invoke(HttpContext context)
    {
        // Requests with no signed-in user continue without a user context.
        if (context.Items[typeof(ServerUser)] is not ServerUser user)
        {
            await next(context);
            return;
        }

        // The scope is disposed when the rest of the pipeline finishes, even when it throws.
        using (userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.For(user), SettingsScopes.User(user.UserId))))
        {
            await next(context);
        }
    }
}
