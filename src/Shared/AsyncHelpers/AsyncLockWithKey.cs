/*
 * Gives each key its own one-slot semaphore and counts the callers holding or waiting on it.
 * LockAsync counts the caller before waiting, and both a failed wait and the releaser's Dispose
 * uncount it.
 */
namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// In-memory locks by key: callers with the same key wait for each other, other keys don't.
/// </summary>
public class AsyncLockWithKey(bool caseSensitive)
{
    /// <summary>
    /// Users counts holders plus waiters; an entry is removed at zero, so only keys in use stay in
    /// memory.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
        new(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Waits for the key's lock; disposing the result releases it.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var found) ? found : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
            // Counting before the wait stops Leave from removing an entry someone waits on, so no
            // second semaphore appears for that key.
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed wait never took the semaphore, so only the count is undone, without
            // Release.
            Leave(key);
            throw;
        }

        return new Releaser(this, key, semaphore);
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            // Example: two callers on one key give Users 2; the first Leave sets 1, the second
            // removes the entry.
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }

    private sealed class Releaser(AsyncLockWithKey owner, string key, SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose()
        {
            semaphore.Release();
            owner.Leave(key);
        }
    }
}
