using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Items kept in memory, for the stores that only add, list and remove.
/// </summary>
public abstract class InMemoryStore<T>
{
    private readonly List<T> _items = new();

    public Task SaveAsync(T item, CancellationToken cancellationToken = default)
    {
        lock (_items)
            _items.Add(item);
        return Task.CompletedTask;
    }

    public Task<T[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        lock (_items)
            return Task.FromResult(_items.ToArray());
    }

    protected Task RemoveWhereAsync(Func<T, bool> predicate)
    {
        lock (_items)
            _items.RemoveAll(a => predicate(a));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The tenant of the running user context.
    /// </summary>
    protected static int? CurrentTenantId => UserContextAccessor.Current?.TenantId;
}
