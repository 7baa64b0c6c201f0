using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines
{
    public interface ITimelineService
    {
        Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Deletes the timeline and its tags. The reason and the environment that asked for it go
        /// to the log.
        /// </summary>
        Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? systemEnvironment, CancellationToken cancellationToken);
    }
}

namespace Oblatix.ManicTime.Shared.Timelines.Locking
{
    using Oblatix.ManicTime.Shared.AsyncHelpers;

    /// <summary>
    /// Exclusive update locks on timelines, held by this server process.
    /// </summary>
    public class TimelineLockService
    {
        private readonly AsyncLockWithKey _locks = new(true);

        /// <summary>
        /// Waits for the lock up to the timeout, then throws TimeoutException. Disposing the
        /// result releases it.
        /// </summary>
        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(timeout);
            try
            {
                return await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"Timeline {timelineKey} is locked by another update.");
            }
        }
    }
}

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The machine a request came from.
    /// </summary>
    public record SystemEnvironment(string MachineName);
}
