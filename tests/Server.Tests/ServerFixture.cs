/*
 * Base for the server tests. One WebApplicationFactory, and so one server and one database, is
 * shared by every test class, so test parallelization is turned off. Before each test,
 * InitializeAsync empties every table and creates the first administrator again. Helpers then run
 * SQL, store accounts and settings, act as a user and build HTTP clients with Basic
 * authentication.
 */
using System.Net.Http.Headers;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// ICollectionFixture makes xUnit build one factory for the whole collection and pass it to every
/// test class in it.
/// </summary>
[CollectionDefinition(nameof(ServerCollection))]
public class ServerCollection : ICollectionFixture<WebApplicationFactory<Program>>;

/// <summary>
/// The server as its start builds it, over the database of scripts/mariadb.sh. Each test begins
/// with empty tables and the first administrator, and runs in its own container scope.
/// </summary>
[Collection(nameof(ServerCollection))]
public abstract class ServerTest(WebApplicationFactory<Program> factory) : IAsyncLifetime
{
    public const string AdminName = "admin", AdminPassword = "admin-password";

    protected readonly WebApplicationFactory<Program> Factory = factory;
    private ILifetimeScope? _scope;

    /// <summary>
    /// The child scope is created on first use and disposed in DisposeAsync, so everything a test
    /// resolves shares one scope for that test.
    /// </summary>
    protected ILifetimeScope Scope => _scope ??= Factory.Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
    protected T Resolve<T>() where T : notnull => Scope.Resolve<T>();
    protected UserService Users => Resolve<UserService>();

    public async Task InitializeAsync()
    {
        var tables = await Sql<string>("SHOW TABLES");
        // All TRUNCATE statements go out as one batch. Afterwards there are no users, so
        // CreateIfNoUserAsync creates the administrator that Admin() and Client() depend on.
        await Execute(string.Concat(tables.Select(t => $"TRUNCATE TABLE {t};")));
        await FirstAdministrator.CreateIfNoUserAsync(Factory.Services, Factory.Services.GetRequiredService<IConfiguration>());
    }

    public Task DisposeAsync()
    {
        _scope?.Dispose();
        return Task.CompletedTask;
    }

    protected Task<int> Execute(string sql, object? parameters = null) =>
        Resolve<DapperDataConnection>().ExecuteAsync(sql, parameters, CancellationToken.None);

    protected Task<T[]> Sql<T>(string sql, object? parameters = null) =>
        Resolve<DapperDataConnection>().QueryAsync<T>(sql, parameters, CancellationToken.None);

    /// <summary>
    /// Single throws unless exactly one built-in account has the administrator's name as its key.
    /// </summary>
    protected async Task<ServerUser> Admin() =>
        (await Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", AdminName), default)).Single();

    /// <summary>
    /// Stores a built-in account that can sign in with the password.
    /// </summary>
    protected Task<ServerUser> AddAccount(string username, string password = "secret", bool isAdmin = false) =>
        Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", username.ToLowerInvariant(), username, username,
            source: UserSourceType.MSSQL) with { IsAdmin = isAdmin, Password = Resolve<PasswordHasher>().HashPassword(password) }, default);

    protected Task SaveTrial() => Resolve<ILicenseWriter>().SaveLicenseData(LicenseData.Trial, default);

    /// <summary>
    /// REPLACE INTO overwrites an existing row for the same key. The json argument must be valid
    /// JSON text.
    /// </summary>
    protected Task SetSetting(string rootKey, string json) =>
        Execute("REPLACE INTO AppSettings VALUES ('Global', '', @rootKey, @json)", new { rootKey, json });

    /// <summary>
    /// Runs as the user until disposed, as a request signed in as them does.
    /// </summary>
    protected IDisposable As(ServerUser user) => Resolve<IUserContextScopeFactory>()
        .Create(new UserContext(user, AuthorizationToken.For(user), SettingsScopes.User(user.UserId)));

    protected HttpClient Client(string username = AdminName, string password = AdminPassword)
    {
        var client = Factory.CreateClient();
        // Basic authentication sends the Base64 of the UTF-8 "username:password".
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }
}
