namespace PrileNix.Contracts.Api;

/// <summary>An administrator for a database that has none (M24.P4) — how an installation comes
/// out of the tool loginless.</summary>
public sealed class CreateDatabaseAdministratorRequest
{
    /// <summary>
    /// Nullable like the other name fields, so a missing value arrives as null rather than failing
    /// to bind.
    /// </summary>
    public string? UserName { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    public string? Email { get; set; }

    /// <summary>Optional; missing from an existing administrator leaves theirs untouched.</summary>
    public string? Password { get; set; }
}
