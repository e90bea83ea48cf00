namespace PrileNix.Sales.Contracts;

/// <summary>
/// A contact attached to one customer in another system.
/// </summary>
public sealed record ImportedContact(
    string Name,
    string? Position,
    string? Email,
    string? Phone,
    string? Note);
