using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class FirstAdministrator
{
    /// <summary>
    /// While there is no user at all, creates the built-in account that the settings
    /// FirstAdministrator:UserName and :Password name. Being the first user, it is the administrator.
    /// </summary>
    public static async Task CreateIfNoUserAsync(IServiceProvider services, IConfiguration configuration)
    {
        await using var scope = services.CreateAsyncScope();
        var provider = scope.ServiceProvider;
        if ((await provider.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, CancellationToken.None)).Length > 0)
            return;

        var userService = provider.GetRequiredService<UserService>();
        var tokenGenerator = provider.GetRequiredService<TokenGenerator>();
        var username = configuration["FirstAdministrator:UserName"]!;
        var source = userService.CreateUserSource(username, username, configuration["FirstAdministrator:Password"],
            tokenGenerator.Generate(), tokenGenerator.Generate());
        await userService.CreateUserAsync(source, CancellationToken.None);
        await userService.ResetPasswordHardAsync((ManicTimeUser)source, CancellationToken.None);
    }
}
