/*
 * Records that carry a settlement entry with its allocations and optional currency figures, plus a
 * payment proposal pairing a register id with a date and an optional note.
 */
namespace PrileNix.Finance.Contracts;

/// <summary>
/// Currency values are init properties outside the constructor, so they can only be given through
/// an object initializer.
/// </summary>
public sealed record SettlementDto(
    Guid Id,
    SettlementKind Kind,
    string Number,
    SettlementSource Source,
    Guid? SourceDocumentId,
    Guid? CustomerId,
    string CustomerName,
    string Description,
    DateOnly IssueDate,
    DateOnly DueDate,
    string PaymentMethod,
    decimal Amount,
    decimal SettledAmount,
    decimal Remaining,
    SettlementStatus Status,
    int DaysOverdue,
    IReadOnlyList<AllocationDto> Allocations,
    // Tedarikçi belge no.
    string? SupplierDocument = null)
{
    // Cari para birimi ve bu para birimi cinsinden tutarlar.
    public string Currency { get; init; }

    /// <summary>
    /// Stays null unless set in an initializer.
    /// </summary>
    public decimal? CurrencyAmount { get; init; }

    public decimal? CurrencyRemaining { get; init; }

    public decimal? ExchangeRate { get; init; }
}

public sealed record PaymentProposalDto(Guid RegisterId, DateOnly Date, string? DateNote);
