/*
 * Copies tags from one timeline to another inside a single transaction. In Replace mode, target
 * tags that overlap the source's tags are removed first.
 */
using Dapper;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// Tags of the target that overlap an imported tag are removed.
    /// </summary>
    Replace
}

public class TagImportService(DapperDataConnection database)
{
    /// <summary>
    /// Copies the source's tags into the target, in one transaction.
    /// </summary>
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // await using disposes the transaction and its connection. If any step throws before
        // CommitAsync, nothing is committed.
        await using var transaction = await database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var keys = new { target = target.TimelineKey, source = source.TimelineKey };
        if (mode == TagMode.Replace)
        {
            // Two tags overlap when each starts before the other ends, so tags that only touch are
            // kept. A target tag from 10 to 12 is removed by a source tag from 11 to 13, but not
            // by one from 12 to 14.
            await transaction.Connection!.ExecuteAsync(new CommandDefinition(
                "DELETE t FROM Tags t JOIN Tags s ON s.TimelineKey = @source AND s.StartTime < t.EndTime AND t.StartTime < s.EndTime" +
                " WHERE t.TimelineKey = @target", keys, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // Copies each source tag's times and name under the target's key. It runs after the
        // delete, so the new copies are not removed by it.
        await transaction.Connection!.ExecuteAsync(new CommandDefinition(
            "INSERT INTO Tags (TimelineKey, StartTime, EndTime, Name) SELECT @target, StartTime, EndTime, Name FROM Tags WHERE TimelineKey = @source",
            keys, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
