/*
 * Tests VisibleUsersChecker, which returns the users the current user may see, optionally narrowed
 * to requested ids. Visible makes the given user current through As for a single call and returns
 * the ids in the order they come back. The cases are an administrator, a team manager,
 * multitenancy, and an empty id list resolved in a scope that cannot reach the database.
 */
using Autofac;
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class VisibleUsersCheckerTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    private async Task<int[]> Visible(ServerUser user, int[]? userIds)
    {
        using var _ = As(user);
        return (await Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(userIds)).Select(u => u.UserId).ToArray();
    }

    [Fact]
    public async Task A_user_with_ViewUsers_sees_all_users_or_the_requested_ones()
    {
        var admin = await Admin();
        var carol = await AddAccount("carol");

        Assert.Equal([admin.Id, carol.Id], await Visible(admin, null));
        // Id 99 does not exist and is dropped, so only existing requested ids come back.
        Assert.Equal([carol.Id], await Visible(admin, [carol.Id, 99]));
    }

    [Fact]
    public async Task Without_ViewUsers_a_user_sees_the_members_of_the_teams_they_manage_and_themselves()
    {
        var carol = await AddAccount("carol");
        var dave = await AddAccount("dave");
        var erin = await AddAccount("erin");
        // carol manages team 1, which dave belongs to. erin shares team 2 with carol, but carol
        // does not manage it.
        await Execute("INSERT INTO UserTeams VALUES (1, @dave), (2, @carol), (2, @erin); INSERT INTO TeamManagers VALUES (1, @carol)",
            new { carol = carol.Id, dave = dave.Id, erin = erin.Id });

        // carol sees herself and dave, and not erin, because sharing a team without managing it
        // gives no visibility.
        Assert.Equal([carol.Id, dave.Id], await Visible(carol, null));
        Assert.Equal([dave.Id], await Visible(carol, [dave.Id, erin.Id]));
    }

    [Fact]
    public async Task With_multitenancy_a_user_sees_only_themselves()
    {
        await SetSetting("Multitenancy", "true");
        var admin = await Admin();
        var carol = await AddAccount("carol");

        // Under multitenancy even the administrator sees only themselves, and a request for
        // another id returns nothing.
        Assert.Equal([admin.Id], await Visible(admin, null));
        Assert.Empty(await Visible(admin, [carol.Id]));
    }

    [Fact]
    public async Task An_empty_id_list_returns_nothing_without_a_query()
    {
        using var _ = As(await Admin());
        // The child scope's data connection gets null arguments, so the empty result must come
        // without any query. The settings types are registered again so the checker resolves
        // within this scope.
        await using var withoutDatabase = Scope.BeginLifetimeScope(builder =>
        {
            builder.RegisterInstance(new DapperDataConnection(null, null!));
            builder.RegisterType<GlobalAppSettings>();
            builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>();
        });

        Assert.Empty(await withoutDatabase.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync([]));
    }
}
