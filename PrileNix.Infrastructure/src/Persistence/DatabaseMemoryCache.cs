using Microsoft.Extensions.Caching.Memory;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// Keeps each customer database's cache entries to itself. Every key is paired with the database
/// of the current <see cref="DatabaseScope"/> — or the default database when none is open — so the
/// entries written for one database cannot be read or removed through another, while callers keep
/// using their own keys.
/// </summary>
public sealed class DatabaseMemoryCache(IMemoryCache inner, DatabaseCatalog databases) : IMemoryCache
{
    public ICacheEntry CreateEntry(object key) => inner.CreateEntry(Scoped(key));

    public void Remove(object key) => inner.Remove(Scoped(key));

    public bool TryGetValue(object key, out object value) => inner.TryGetValue(Scoped(key), out value);

    /// <summary>
    /// Disposes the wrapped cache itself, so the entries of every database go with it.
    /// </summary>
    public void Dispose() => inner.Dispose();

    /// <summary>
    /// The tuple compares by value. Key "x" under "main" becomes ("main", "x"), which never equals
    /// ("eu", "x").
    /// </summary>
    private (string Database, object Key) Scoped(object key) => (DatabaseScope.Current ?? databases.Default.Key, key);
}
