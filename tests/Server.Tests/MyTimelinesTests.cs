/*
 * Tests MyTimelinesControllerService merging a tag timeline into the server tag timeline of its
 * owner, by writing Tags and Timelines rows directly and reading them back.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;

namespace Server.Tests;

public class MyTimelinesTests(WebApplicationFactory<Program> factory) : ServerTest(factory)
{
    /// <summary>
    /// Start and end are whole hours of one fixed day.
    /// </summary>
    private Task AddTag(string key, string tag, int start, int end) => Execute(
        "INSERT INTO Tags (TimelineKey, StartTime, EndTime, Name) VALUES (@key, @start, @end, @tag)",
        new { key, tag, start = new DateTime(2026, 1, 1, start, 0, 0), end = new DateTime(2026, 1, 1, end, 0, 0) });

    private async Task AddTimeline(string key, int userId, string schemaName, string tag, int start, int end)
    {
        // Columns go in table order: key, owner's user id, schema name.
        await Execute("INSERT INTO Timelines VALUES (@key, @userId, @schemaName)", new { key, userId, schemaName });
        await AddTag(key, tag, start, end);
    }

    /// <summary>
    /// One line per tag, as "key name startHour endHour", plus one line per timeline key, all
    /// sorted as text.
    /// </summary>
    private Task<string[]> Stored() => Sql<string>(
        "SELECT CONCAT_WS(' ', TimelineKey, Name, HOUR(StartTime), HOUR(EndTime)) FROM Tags UNION ALL SELECT TimelineKey FROM Timelines ORDER BY 1");

    private Task Merge(string key) => Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, default);

    [Fact]
    public async Task Merging_imports_the_tags_into_the_owners_server_tag_timeline_replacing_overlapped_tags_and_deletes_the_source()
    {
        var bob = await AddAccount("bob");
        await AddTimeline("server", bob.UserId, ServerTagTimelineService.SchemaName, "overlapped", 2, 3);
        await AddTag("server", "before", 1, 2);
        await AddTag("server", "after", 4, 5);
        await AddTimeline("source", bob.UserId, "ManicTime/Tags", "imported", 2, 4);

        // The merge runs as the administrator even though bob owns both timelines.
        using (As(await Admin()))
            await Merge("source");

        // The imported 2–4 tag replaces the overlapped 2–3 one. The tags ending at 2 and starting
        // at 4 only touch it and stay. The source timeline and its tags are gone.
        Assert.Equal(["server", "server after 4 5", "server before 1 2", "server imported 2 4"], await Stored());
    }

    [Theory]
    [InlineData("missing", true, typeof(NotFoundException))]
    [InlineData("bobs", true, typeof(OperationValidationException))]
    [InlineData("server", true, typeof(OperationValidationException))]
    [InlineData("mine", false, typeof(UnauthorizedAccessException))]
    public async Task A_merge_that_may_not_or_cannot_run_throws_and_changes_nothing(string key, bool asAdmin, Type exception)
    {
        var admin = await Admin();
        var bob = await AddAccount("bob");
        await AddTimeline("server", admin.UserId, ServerTagTimelineService.SchemaName, "old", 1, 3);
        await AddTimeline("mine", admin.UserId, "ManicTime/Tags", "new", 2, 4);
        await AddTimeline("bobs", bob.UserId, "ManicTime/Tags", "other", 1, 3);
        var before = await Stored();

        using (As(asAdmin ? admin : bob))
            await Assert.ThrowsAsync(exception, () => Merge(key));

        // A failed merge leaves every tag and timeline row as it was.
        Assert.Equal(before, await Stored());
    }
}
