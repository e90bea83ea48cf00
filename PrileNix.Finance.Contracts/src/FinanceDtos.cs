/*
 * Data shapes for settlement work with no logic of their own: allocation rows with optional
 * currency, paid and exchange-difference figures, a request to save a settlement, and a bulk
 * compensation request over settlement ids with its result of pair count and amount.
 */
namespace PrileNix.Finance.Contracts;

public sealed record AllocationDto(
    Guid Id, DateOnly Date, decimal Amount,
    Guid? CounterpartId, string? CounterpartNumber,
    Guid? OperationId = null, bool Locked = false,
    Guid? CompensationId = null, string? CompensationNumber = null)
{
    /// <summary>Чет эл валютасидаги қарздорлик қолдиғида қопланган қисм.</summary>
    public decimal? CurrencyAmount { get; init; }

    /// <summary>Қарздорлик бўйича <b>ҳақиқий олинган суммалар</b>.</summary>
    public decimal? PaidAmount { get; init; }

    /// <summary>Курс фарқига ёзилган сумма.</summary>
    public decimal? ExchangeDifference { get; init; }
}

public sealed class SaveSettlementRequest
{
    public SettlementKind Kind { get; set; }
    public Guid? CustomerId { get; set; }
    public string? Description { get; set; }
    public DateOnly IssueDate { get; set; }
    public DateOnly DueDate { get; set; }
    public decimal Amount { get; set; }

    public string? PaymentMethod { get; set; }
}

public sealed class CompensateManyRequest
{
    /// <summary>
    /// Starts as an empty list, not null, so a request with no ids can still be enumerated.
    /// </summary>
    public List<Guid> SettlementIds { get; set; } = [];
    public DateOnly? Date { get; set; }
}

/// <summary>
/// Id defaults to Guid.Empty and Number to null when not given.
/// </summary>
public sealed record CompensationResultDto(
    int Pairs, decimal Amount, Guid Id = default, string? Number = null);
