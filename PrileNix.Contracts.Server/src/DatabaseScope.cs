namespace PrileNix.Contracts.Server;

/// <summary>
/// Ambient key of the database a piece of work belongs to, for work that runs without an HTTP
/// request behind it — background jobs, most of all. A request is bound to its database by the host
/// before anything below it runs; a job has no such moment, and a database is chosen per firm, so a
/// job must be told which one it is acting on behalf of, for exactly the span of that work.
/// </summary>
public static class DatabaseScope
{
    /// <summary>
    /// AsyncLocal carries the value into awaited continuations and tasks started within the flow. A
    /// value set inside a child flow does not leak back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> Ambient = new();

    /// <summary>The key entered for the current span of work, or <c>null</c> outside any.</summary>
    public static string? Current => Ambient.Value;

    /// <summary>
    /// Marks the span of work as acting on behalf of the database with the given key. The previous
    /// value is written back when the scope is disposed, so that scopes nest the way their caller
    /// expects rather than the way the code underneath happens to call them.
    /// </summary>
    public static IDisposable Enter(string key)
    {
        // The previous key must be read before it is overwritten. That way the disposal of an
        // inner scope restores the outer key, or null when there was none.
        var previous = Ambient.Value;
        Ambient.Value = key;
        return new Exit(previous);
    }

    private sealed class Exit(string? previous) : IDisposable
    {
        /// <summary>
        /// Disposing twice only writes the same saved value again.
        /// </summary>
        public void Dispose() => Ambient.Value = previous;
    }
}
