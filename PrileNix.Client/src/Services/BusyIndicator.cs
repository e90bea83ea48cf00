using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Keeps track of the requests in flight, for the busy indicator.
/// </summary>
public sealed class BusyIndicator : IBusyIndicator
{
    private readonly Lock _lock = new();
    private List<BusyItem> _items = [];

    public IReadOnlyList<BusyItem> Items => _items;

    public event Action? Changed;

    public IDisposable Begin(string text, Action? cancel = null)
    {
        // Entries are told apart by a new Guid, so two requests with the same text end
        // independently.
        var item = new BusyItem(Guid.NewGuid(), text, DateTimeOffset.UtcNow, cancel);
        using (_lock.EnterScope())
        {
            // Copy-on-write: each change builds a new list, so a reader holding Items never sees
            // it change while enumerating.
            _items = [.. _items, item];
        }
        // Raised outside the lock so handlers can read Items or begin another entry without
        // deadlocking.
        Changed?.Invoke();
        return new End(this, item.Id);
    }

    private void Remove(Guid id)
    {
        using (_lock.EnterScope())
        {
            _items = _items.Where(i => i.Id != id).ToList();
        }
        Changed?.Invoke();
    }

    private sealed class End(BusyIndicator owner, Guid id) : IDisposable
    {
        // Disposing twice removes the entry and raises Changed only once.
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) owner.Remove(id);
        }
    }
}
