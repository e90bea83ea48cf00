namespace PrileNix.Sales.Contracts;

/// <summary>
/// Dokument zaliczki.
///   <list type="bullet">
///     <item><description><see cref="ReceivedOn"/> — data otrzymania zaliczki.</description></item>
///     <item><description><see cref="CorrectedNumber"/> — numer korygowanego dokumentu zaliczkowego.</description></item>
///     <item><description><see cref="PreviousNumbers"/> — numery dokumentów, które go poprzedzają.</description></item>
///     <item><description><see cref="Order"/> — szczegóły zamówienia.</description></item>
///     <item><description><see cref="Settlement"/> — rozliczenie zaliczki.</description></item>
///   </list>
/// </summary>
public sealed record SalesDocumentAdvanceDto
{
    public DateOnly? ReceivedOn { get; init; }

    /// <summary>
    /// Null when this advance document corrects no earlier one.
    /// </summary>
    public string? CorrectedNumber { get; init; }

    /// <summary>
    /// All preceding document numbers share this one string rather than a list.
    /// </summary>
    public string? PreviousNumbers { get; init; }

    public OrderSnapshotDto Order { get; init; }

    public AdvanceSettlementDto Settlement { get; init; }
}
