/*
 * Starts the web server. Autofac builds services from ServerModule, controllers use Newtonsoft
 * JSON, and Basic authentication signs users in. Before serving, it sets the log, loads the server
 * key, and creates a first administrator when there are no users. Each request then passes through
 * status mapping, the UI, routing, authentication, the user context and authorization before
 * reaching the controllers.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
    container.RegisterModule(new ServerModule(builder.Configuration, builder.Environment.ContentRootPath));
    container.RegisterModule<MyTimelinesModule>();
});
builder.Services.AddControllers().AddNewtonsoftJson();
builder.Services.AddAuthentication(BasicAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
// The default policy names the scheme, so UseUi's authentication of UI requests signs them in.
builder.Services.AddAuthorization(options => options.DefaultPolicy =
    new AuthorizationPolicyBuilder(BasicAuthenticationHandler.SchemeName).RequireAuthenticatedUser().Build());

var app = builder.Build();
ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Oblatix.ManicTime.Server");
SecretExtensions.UseServerKey(app.Configuration["ServerKey"] ?? throw new InvalidOperationException("The setting ServerKey is missing."));
await FirstAdministrator.CreateIfNoUserAsync(app.Services, app.Configuration);

// Turns known exception types into a status code instead of letting them propagate. Other
// exceptions are rethrown, and so is any exception raised after the response has started and its
// headers are sent.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception exception) when (StatusOf(exception) is { } status && !context.Response.HasStarted)
    {
        context.Response.StatusCode = status;
    }
});
// Before routing, as UseUi asks.
app.UseUi();
app.UseRouting();
app.UseAuthentication();
// Placed after UseAuthentication, which stores the signed-in ServerUser in HttpContext.Items, and
// before authorization, so the user context surrounds the controllers.
app.UseMiddleware<UserContextMiddleware>();
app.UseAuthorization();
app.MapControllers();
app.Run();

// For example, an ArgumentNullException is an ArgumentException and gives 400. Types not listed
// give null and so keep propagating.
static int? StatusOf(Exception exception) => exception switch
{
    UnauthorizedAccessException => StatusCodes.Status403Forbidden,
    NotFoundException => StatusCodes.Status404NotFound,
    OperationValidationException or ArgumentException => StatusCodes.Status400BadRequest,
    _ => null
};

public partial class Program;
