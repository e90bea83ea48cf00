namespace PrileNix.Contracts.Api;

/// <summary>One PostgreSQL server with at least one installed PrileNix database (M24.P9).
/// <paramref name="Companies"/> is how many, so the clone gate works off the list alone.
/// <paramref name="Version"/> is the server's own server_version.
/// <paramref name="Error"/> is set rather than throwing when the server could not be read, so
/// one unreachable node does not blank the whole page.</summary>
public sealed record DatabaseServerDto(string Name, string Host, int Companies, string Version, string Error);

/// <summary>Body of move-to-server (M24.P9) — the blue cards' Advanced tab. The database is named,
/// not resolved from a company, because a test copy is a database with no company in it.</summary>
public sealed class MoveDatabaseRequest
{
    /// <summary>
    /// Left null when the body omits it, since it has no default. Server, by contrast, defaults to
    /// empty and so means here when absent.
    /// </summary>
    public string? DatabaseName { get; set; }

    /// <summary>Server name as it appears in the Server list; empty means here (same database,
    /// different schema — M23.P10).</summary>
    public string Server { get; set; } = "";

    /// <summary>Required only when <see cref="Server"/> is elsewhere.</summary>
    public string? Confirm { get; set; }
}
