/*
 * Registers the server's services in Autofac from configuration. The database connection, settings
 * and caches are registered as ready-made instances. Most services are single instances shared by
 * all requests, and VisibleUsersChecker gets one instance per lifetime scope. The Windows user
 * directory comes from the operating system on Windows and from a JSON accounts file elsewhere.
 */
using Autofac;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Stubs.Directory;
using Stubs.SqlServer;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The server's services, from its settings. Paths in the settings are relative to the content
/// root.
/// </summary>
public class ServerModule(IConfiguration configuration, string contentRootPath) : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One DapperDataConnection serves the whole server. A missing "Server" connection string
        // fails only when a command first runs.
        builder.RegisterInstance(new DapperDataConnection(configuration.GetConnectionString("Server"),
            connectionString => new SqlServerConnection(connectionString)));
        // A missing ActiveDirectory section gives default settings instead of null.
        builder.RegisterInstance(Options.Create(configuration.GetSection("ActiveDirectory").Get<ActiveDirectorySettings>() ?? new()));
        builder.RegisterInstance(TimeProvider.System);
        builder.RegisterInstance(new RequestTypeCache(ThisAssembly));
        // Registered as itself and as its interfaces, all resolving to the same single instance.
        builder.RegisterType<UserContextAccessor>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<LicenseStore>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterTypes(typeof(GlobalAppSettings), typeof(PasswordHasher), typeof(TokenGenerator), typeof(TeamDatabase),
            typeof(TeamMembersChecker), typeof(LeaveService), typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase),
            typeof(NotificationService), typeof(TagCombinationListDatabase), typeof(ScreenshotsDiagnosticsService),
            typeof(ServerRoleDatabase), typeof(AssignmentUpdaterFactory), typeof(ServerTagTimelineService),
            typeof(TagImportService), typeof(TimelineLockService)).SingleInstance();
        // Not a single instance: each resolve asks GlobalAppSettings for a fresh snapshot.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        // Each lifetime scope, such as a request scope, gets its own checker.
        builder.RegisterType<VisibleUsersChecker>().InstancePerLifetimeScope();

        // Path.Combine resolves a relative accounts path against the content root, and an absolute
        // path in the setting is used as it is.
        if (OperatingSystem.IsWindows())
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        else
            builder.RegisterInstance(new JsonAccountDirectory(Path.Combine(contentRootPath, configuration["Directory:AccountsFile"]!)))
                .As<IWindowsUserFinder>();
    }
}
