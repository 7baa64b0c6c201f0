/*
 * Reads timeline rows by key or all at once, and deletes one timeline together with its tags. Each
 * deletion is logged with the reason given and the machine that asked for it. Rows map straight
 * onto Timeline records through the column list in each query.
 */
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>
/// A user's timeline. OwnerId is the other name of UserId.
/// </summary>
public record Timeline(string TimelineKey, int UserId, string SchemaName)
{
    public int OwnerId => UserId;
}

public class TimelineService(DapperDataConnection database, ILogger<TimelineService> logger) : ITimelineService
{
    /// <summary>
    /// SingleOrDefault gives null when no row has the key and throws when more than one row does.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await database.QueryAsync<Timeline>("SELECT TimelineKey, UserId, SchemaName FROM Timelines WHERE TimelineKey = @timelineKey",
            new { timelineKey }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        await database.QueryAsync<Timeline>("SELECT TimelineKey, UserId, SchemaName FROM Timelines", null, cancellationToken).ConfigureAwait(false);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? systemEnvironment, CancellationToken cancellationToken)
    {
        // Both statements run in one command with the same parameter, so the tags are removed
        // before the timeline row they belong to.
        await database.ExecuteAsync("DELETE FROM Tags WHERE TimelineKey = @timelineKey; DELETE FROM Timelines WHERE TimelineKey = @timelineKey",
            new { timelineKey }, cancellationToken).ConfigureAwait(false);
        // Without a SystemEnvironment, the log names "the server" as the machine.
        logger.LogInformation("Timeline {timelineKey} deleted ({reason}) from {machine}", timelineKey, reason, systemEnvironment?.MachineName ?? "the server");
    }
}
