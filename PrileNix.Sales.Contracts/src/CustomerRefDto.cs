namespace PrileNix.Sales.Contracts;

/// Odkaz na zákazníka.
public sealed record CustomerRefDto(
    Guid Id,
    string Name,
    string? City,
    bool IsActive);
