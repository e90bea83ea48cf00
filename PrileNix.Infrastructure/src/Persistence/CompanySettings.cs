namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The company as a legal entity: who issues the documents this system produces,
/// and what prints on them. There is one row and it has <see cref="SingletonId"/>
/// as its key.
/// </summary>
public sealed class CompanySettings
{
    public const int SingletonId = 1;

    /// <summary>
    /// Defaults to SingletonId, so a new instance already targets the one company row.
    /// </summary>
    public int Id { get; set; } = SingletonId;
    public string Name { get; set; } = "";
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    /// <summary>NIP, VAT registration number.</summary>
    public string? TaxId { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    /// <summary>Text printed at the foot of every document, e.g. registration details.</summary>
    public string? DocumentFooter { get; set; }
    /// <summary>Raster, drawn onto every document as its letterhead.</summary>
    public byte[]? Logo { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// A bank account as printed on documents.
/// </summary>
public sealed class BankAccountEntry
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string Name { get; set; }
    public required string Number { get; set; }
    public string? BankName { get; set; }
    public string? Swift { get; set; }
    /// <summary>
    /// PLN unless the account sets another currency.
    /// </summary>
    public string Currency { get; set; } = "PLN";
    /// <summary>
    /// IsDefault marks the account picked among several; Order sets the order in which accounts are
    /// listed.
    /// </summary>
    public bool IsDefault { get; set; }
    public int Order { get; set; }
}
