namespace PrileNix.Contracts.Api;

/// <summary>Body for POST installation/databases/test-copy (M22.P4) — what to copy and to what
/// name. The source stays installed; this is what the installation was missing.</summary>
public sealed class CreateTestCopyRequest
{
    /// <summary>Name of the installed database to copy — the same database may be copied several
    /// times, each into a name of its own.</summary>
    public string? Name { get; set; }

    /// <summary>
    /// A body without Method binds to the enum's zero value rather than failing, so it still
    /// selects one member.
    /// </summary>
    public TestCopyMethod Method { get; set; }

    /// <summary>Where every send from the copy goes; must parse as an address (M22.P1).</summary>
    public string? TestEmail { get; set; }

    /// <summary>
    /// False when the body leaves it out, so an omitted flag never asks for an overwrite.
    /// </summary>
    public bool Overwrite { get; set; }
}

/// <summary>Whether pg_dump is installed at all — the real method is only usable when it is.</summary>
public sealed record TestCopyToolsDto(bool DumpAvailable, string Version);

/// <summary>One PostgreSQL installation folder for the picker under the real-copy method, which
/// pg_dump lives in matters (M23.P11). <paramref name="Usable"/> is false for one that had the
/// tool but not the library — it must not be offered either, because choosing it is the same
/// failure as finding nothing.</summary>
public sealed record PgToolsCandidateDto(string Folder, string Version, bool Usable);
