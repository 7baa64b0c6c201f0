using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Each user's server tag timeline: their timeline of the server tags schema.
/// </summary>
public class ServerTagTimelineService(DapperDataConnection database)
{
    public const string SchemaName = "ManicTime/ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await database.QueryAsync<Timeline>(
            "SELECT TimelineKey, UserId, SchemaName FROM Timelines WHERE UserId = @ownerId AND SchemaName = @SchemaName",
            new { ownerId, SchemaName }, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
}
