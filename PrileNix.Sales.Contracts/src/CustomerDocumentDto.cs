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

/// <summary>An order on the customer card; RecipientName is set when the goods go to a recipient.</summary>
public sealed record CustomerOrderDto(
    Guid Id,
    string Number,
    SalesOrderStatus Status,
    DateTimeOffset CreatedAt,
    decimal GrossTotal,
    string? RecipientName);
