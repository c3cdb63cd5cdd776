using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key: holders of the same key wait for each other, other keys run alongside.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    /// <summary>
    /// Users counts callers waiting for or holding the key, so the entry and its semaphore live
    /// exactly as long as someone uses them.
    /// </summary>
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks =
        new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        => LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Throws TimeoutException when the key is not free within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // The count is raised before waiting, so a concurrent Leave cannot remove the
            // semaphore while this caller waits on it.
            var entry = _locks.GetValueOrDefault(key, (Semaphore: new SemaphoreSlim(1, 1), Users: 0));
            _locks[key] = (entry.Semaphore, entry.Users + 1);
            semaphore = entry.Semaphore;
        }

        var acquired = false;
        try
        {
            acquired = await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            if (!acquired)
                throw new TimeoutException($"Lock {key} was not free within {timeout}.");
        }
        finally
        {
            // On timeout or cancellation the caller never held the semaphore, so only the count is
            // undone.
            if (!acquired)
                Leave(key);
        }

        // The returned handle releases the semaphore, then drops the count; Rx runs this action on
        // the first Dispose only.
        return Disposable.Create(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            // The last user removes the entry, so keys do not pile up.
            if (entry.Users == 1)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }
}
