/*
 * Immutable record of one printer job: its kind, status, attempt count, last error and timestamps.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed record FiscalJobDto(
    Guid Id,
    Guid PrinterId,
    string? PrinterName,
    FiscalJobKind Kind,
    FiscalJobStatus Status,
    Guid? DocumentId,
    string? DocumentNumber,
    decimal? Amount,
    string? FiscalNumber,
    int Attempts,
    string? LastError,
    DateTimeOffset CreatedAt,
    DateTimeOffset? PrintedAt)
{
    /// <summary>
    /// Init-only and outside the positional constructor, so it stays null unless an initializer
    /// sets it.
    /// </summary>
    public string? PrinterUniqueNumber { get; init; }
    /// <summary>Operator, ktory dodal zadanie.</summary>
    public string? CreatedBy { get; init; }
}
