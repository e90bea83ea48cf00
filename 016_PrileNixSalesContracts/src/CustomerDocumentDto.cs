namespace PrileNix.Sales.Contracts;

/// <summary>
/// DueDate and PaymentMethod are nullable; a document may have neither.
/// </summary>
public sealed record CustomerDocumentDto(
    Guid Id,
    string Number,
    DateTimeOffset IssuedAt,
    DateOnly? DueDate,
    string? PaymentMethod,
    decimal GrossTotal);
