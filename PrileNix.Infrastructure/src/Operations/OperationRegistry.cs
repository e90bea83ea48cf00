using System.Collections.Concurrent;
using PrileNix.Contracts.Operations;

namespace PrileNix.Infrastructure.Operations;

/// <summary>
///     The registry of background operations — in the memory of the process. It holds the operations of each user
///     of each database, running and recently finished.
///     The registry lives as a Singleton, the operations are independent of the unit of work of the request that started them.
/// </summary>
public sealed class OperationRegistry
{
    /// <summary>How long a finished operation is kept and still visible.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromHours(1);

    /// <summary>How many operations of one user are kept — finished ones also, so that their result is not lost after a moment.</summary>
    public const int KeptPerUser = 20;

    /// <summary>
    /// Keyed by the operation id alone; database and user are compared on every lookup, so one
    /// user's list never shows another's entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();
    private readonly TimeProvider _clock;

    public OperationRegistry(TimeProvider clock) => _clock = clock;

    /// <summary>The operations of the user of one database, the newest first. A finished operation disappears with time.</summary>
    public IReadOnlyList<OperationDto> Of(string database, Guid userId)
    {
        // Pruning on read as well as on add hides expired operations even when nothing new is
        // started.
        Prune();
        return _entries.Values
            .Where(e => e.Database == database && e.UserId == userId)
            .Select(e => e.Operation)
            .OrderByDescending(o => o.StartedAt)
            .ToList();
    }

    /// <summary>Removes a finished operation — a Running one is not removed: it has to write its result down.</summary>
    public bool Dismiss(string database, Guid userId, Guid id)
        => _entries.TryGetValue(id, out var e)
           && e.Database == database && e.UserId == userId
           && e.Operation.State != OperationState.Running
           && _entries.TryRemove(id, out _);

    /// <summary>The operation still running with the same marker — so that it is not started twice.</summary>
    internal Entry? Running(string database, Guid userId, string single)
        => _entries.Values.FirstOrDefault(e =>
            e.Database == database && e.UserId == userId && e.Single == single && e.Operation.State == OperationState.Running);

    /// <summary>
    /// The new entry is Running, so it never counts toward the ceiling. Only the newest 19 finished
    /// ones stay: with 25 finished, the 6 oldest are removed.
    /// </summary>
    internal void Add(Entry entry)
    {
        Prune();
        _entries[entry.Operation.Id] = entry;

        // The ceiling is per user and counts only finished operations.
        foreach (var dead in _entries.Values
                     .Where(e => e.Database == entry.Database && e.UserId == entry.UserId
                                 && e.Operation.State != OperationState.Running)
                     .OrderByDescending(e => e.Operation.StartedAt)
                     .Skip(KeptPerUser - 1)
                     .ToList())
            _entries.TryRemove(dead.Operation.Id, out _);
    }

    private void Prune()
    {
        // At 14:00 every operation finished before 13:00 is dropped.
        var limit = _clock.GetUtcNow() - KeptFor;
        // FinishedAt is null while Running, and a lifted comparison with null is false, so a
        // running operation is never pruned here.
        foreach (var dead in _entries.Values.Where(e => e.Operation.FinishedAt < limit))
            _entries.TryRemove(dead.Operation.Id, out _);
    }

    internal sealed class Entry(string database, Guid userId, string? single, OperationDto operation)
    {
        public string Database { get; } = database;
        public Guid UserId { get; } = userId;
        public string? Single { get; } = single;

        /// <summary>
        /// Replaced whole, under Lock, by the handle; readers take the current reference without
        /// locking.
        /// </summary>
        public OperationDto Operation { get; set; } = operation;
        public Lock Lock { get; } = new();
    }
}
