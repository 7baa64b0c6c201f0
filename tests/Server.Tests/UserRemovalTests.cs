/*
 * Verifies the ways a user's data is removed: hard removal, the soft Delete that only marks the
 * row, clean-up for users that no longer exist, and removal from timelines and custom work time.
 * Seed inserts one row per table for each given id. Left runs one query over every table in All
 * and returns the sorted names of the tables that still hold a row for that id. Each test compares
 * that list for the removed user and for a bystander, so a removal that reaches too far shows up
 * as a missing table name.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserRemovalTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    /// <summary>
    /// Every table Left inspects. The array is kept in ordinal order so it can be compared directly
    /// with Left's sorted result.
    /// </summary>
    private static readonly string[] All = ["AnnualLeaves", "AppSettings", "AssignmentRules", "CustomWorkTimeSettings",
        "LeaveRequests", "Notifications", "OnDutySettings", "Screenshots", "ServerRoleUsers", "TagCombinationLists", "Tags",
        "TeamManagers", "Timelines", "UserTeams", "Users"];

    /// <summary>
    /// The tables DeleteAsync leaves in place. The array is also in ordinal order and is a subset
    /// of All.
    /// </summary>
    private static readonly string[] NotDeletedByDeleteAsync =
        ["AppSettings", "CustomWorkTimeSettings", "Notifications", "ServerRoleUsers", "Tags", "Timelines"];

    private static readonly string[] Rows =
    [
        "Teams VALUES (1, 0), (@u + 100, 0)", "UserTeams VALUES (1, @u), (@u + 100, @u)", "TeamManagers VALUES (1, @u)",
        "AnnualLeaves VALUES (NULL, @u, NOW(), NOW(), 20)", "LeaveRequests VALUES (NULL, @u)", "OnDutySettings VALUES (@u)",
        "Screenshots VALUES (NULL, @u)", "TagCombinationLists VALUES (NULL, @u)", "AssignmentRules VALUES (NULL, @u)",
        "Notifications VALUES (NULL, @u)", "ServerRoleUsers VALUES (1, @u)", "CustomWorkTimeSettings VALUES (NULL, @u)",
        "AppSettings VALUES ('User', @u, 'Any', '1')", "Timelines VALUES (CONCAT('t', @u), @u, 's')",
        "Tags VALUES (NULL, CONCAT('t', @u), NOW(), NOW(), 'x')"
    ];

    private async Task Seed(params int[] userIds)
    {
        foreach (var u in userIds)
            await Execute(string.Concat(Rows.Select(values => $"INSERT IGNORE INTO {values};")), new { u });
    }

    /// <summary>
    /// Builds one UNION of SELECT '&lt;table&gt;' statements, one per table, each filtered on that
    /// table's user column. UNION removes duplicate names, so a table appears once however many of
    /// its rows match. The names are sorted ordinally to line up with All.
    /// </summary>
    private async Task<string[]> Left(int u) => (await Sql<string>(string.Join(" UNION ", All.Select(t => $"SELECT '{t}' FROM {t} WHERE " + t switch
    {
        "AppSettings" => "ScopeType = 'User' AND ScopeId = @u",
        "CustomWorkTimeSettings" => "User_ID = @u",
        "Tags" => "TimelineKey = CONCAT('t', @u)",
        _ => "UserId = @u"
    })), new { u })).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public async Task DeleteAsync_removes_the_users_references_and_row_keeps_other_users_rows_and_ignores_an_unknown_id()
    {
        var carol = await AddAccount("carol");
        var dave = await AddAccount("dave");
        // Id 99 has no account, only the seeded rows.
        await Seed(carol.Id, dave.Id, 99);

        await Users.DeleteAsync(carol.Id, default);
        await Users.DeleteAsync(99, default);

        Assert.Equal(NotDeletedByDeleteAsync, await Left(carol.Id));
        Assert.Equal(All, await Left(dave.Id));
        // Id 99 has no Users row, so its DeleteAsync removes nothing and every seeded row
        // survives.
        Assert.Equal(All.Except(["Users"]), await Left(99));
    }

    [Fact]
    public async Task Delete_marks_the_user_deleted_and_removes_work_time_rows_and_timelines_and_a_repeat_does_nothing()
    {
        var carol = await AddAccount("carol");
        var dave = await AddAccount("dave");
        await Seed(carol.Id, dave.Id);

        await Users.Delete(carol.Id, default);

        // Delete keeps the Users row and sets Deleted on it.
        Assert.Equal(new[] { true }, await Sql<bool>("SELECT Deleted FROM Users WHERE UserId = @Id", carol));
        // Only work-time settings, tags and timelines go. Every other row of carol stays, and dave
        // is untouched.
        Assert.Equal(All.Except(["CustomWorkTimeSettings", "Tags", "Timelines"]), await Left(carol.Id));
        Assert.Equal(All, await Left(dave.Id));

        // After a reseed, a second Delete of the already deleted user leaves every row, so the
        // repeat does nothing.
        await Seed(carol.Id);
        await Users.Delete(carol.Id, default);

        Assert.Equal(All, await Left(carol.Id));
    }

    [Fact]
    public async Task A_user_removed_by_Delete_is_not_visible_not_counted_against_the_licence_and_not_deleted_again()
    {
        await SaveTrial();
        var admin = await Admin();
        var carol = await AddAccount("carol");
        await Users.Delete(carol.Id, default);

        var created = new List<ServerUser?>();
        // Four new users are created after the deletion on a trial licence. Each must come back
        // with a ServerUser, which the test takes as the deleted user not counting against the
        // limit.
        foreach (var name in new[] { "u1", "u2", "u3", "u4" })
            created.Add((await Users.GetOrCreateAsync(Users.CreateUserSource(name), default)).ServerUser);
        using (As(admin))
            Assert.DoesNotContain(carol.Id, (await Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(null)).Select(u => u.UserId));
        // DeleteAsync on a user already removed by Delete must leave its Users row, still marked
        // Deleted.
        await Users.DeleteAsync(carol.Id, default);

        Assert.All(created, Assert.NotNull);
        Assert.Equal(new[] { true }, await Sql<bool>("SELECT Deleted FROM Users WHERE UserId = @Id", carol));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RemoveAllUserReferences_removes_what_it_lists_and_the_user_row_and_keeps_other_users_rows(bool multitenancy)
    {
        await SetSetting("Multitenancy", multitenancy ? "true" : "false");
        var carol = await AddAccount("carol");
        var dave = await AddAccount("dave");
        await Seed(carol.Id, dave.Id);
        // An annual leave row with no user must survive the removal of carol's references.
        await Execute("INSERT INTO AnnualLeaves VALUES (NULL, NULL, NOW(), NOW(), 25)");

        await Users.RemoveAllUserReferences(carol, default);

        // TeamManagers always remains, and TagCombinationLists also remains unless multitenancy is
        // on. The Users row itself is gone in both cases.
        Assert.Equal(multitenancy ? ["TeamManagers"] : new[] { "TagCombinationLists", "TeamManagers" }, await Left(carol.Id));
        Assert.Equal(All, await Left(dave.Id));
        Assert.Single(await Sql<int>("SELECT Id FROM AnnualLeaves WHERE UserId IS NULL"));
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferencesAsync_removes_rows_of_users_that_no_longer_exist_and_no_user_row()
    {
        // dave still has a Users row, only marked deleted, while id 99 has no Users row at all.
        var dave = await Resolve<IUserDatabase>().SaveAsync((await AddAccount("dave")).Delete(), default);
        await Seed(99, dave.Id);

        await Users.RemoveAllDeletedUserReferencesAsync(default);

        // Only the missing user's rows are cleaned, leaving the same tables DeleteAsync leaves.
        // dave keeps everything because his row still exists.
        Assert.Equal(NotDeletedByDeleteAsync, await Left(99));
        Assert.Equal(All, await Left(dave.Id));
    }

    [Fact]
    public async Task RemoveUserFromTimelines_deletes_only_the_users_timelines_and_their_tags()
    {
        // Ids 2 and 3 get only seeded rows, with no accounts.
        await Seed(2, 3);

        await Users.RemoveUserFromTimelines(2, default);

        // For id 2, its timeline and the tags keyed to it are gone. Id 3 keeps every table.
        Assert.Equal(All.Except(["Tags", "Timelines", "Users"]), await Left(2));
        Assert.Equal(All.Except(["Users"]), await Left(3));
    }

    /// <summary>
    /// Custom work time stored as a JSON array of entries, each with a list of user ids. Dropped is
    /// the compact text expected after the entry for user 2 is removed, without WorkTime's spaces.
    /// </summary>
    private const string WorkTime = """[{"userIds": [2], "hours": 8}, {"userIds": [3], "hours": 9}]""", Dropped = """[{"userIds":[3],"hours":9}]""";

    /// <summary>
    /// The cases are: removal from a global setting, removal from a user-scoped setting under
    /// OpenIdConnect, and an id no entry lists. In the last case the stored text must keep its
    /// original spacing, which shows nothing was written.
    /// </summary>
    [Theory]
    [InlineData("ManicTime", "Global", 2, Dropped)]
    [InlineData("OpenIdConnect", "User", 2, Dropped)]
    [InlineData("ManicTime", "Global", 4, WorkTime)]
    public async Task RemoveUserFromWorkTime_drops_the_entries_listing_the_user_and_writes_nothing_when_none_does(
        string authentication, string scope, int userId, string expected)
    {
        await SetSetting("AuthenticationType", $"\"{authentication}\"");
        await SetSetting("Multitenancy", "true");
        // A User scope gets scope id '1' and a Global scope an empty scope id, so one insert
        // covers both cases.
        await Execute("INSERT INTO AppSettings VALUES (@scope, IF(@scope = 'User', '1', ''), 'CustomWorkTime', @WorkTime)", new { scope, WorkTime });
        // The administrator stays the current user until the end of the test.
        using var _ = As(await Admin());

        await Users.RemoveUserFromWorkTime(userId, default);

        Assert.Equal(expected, (await Sql<string>("SELECT Value FROM AppSettings WHERE RootKey = 'CustomWorkTime'")).Single());
    }
}
