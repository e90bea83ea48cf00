namespace PrileNix.Finance.Contracts;

/// <summary>
/// Ruch kasowy: punkt sprzedaży, kwota, opis, identyfikator źródła oraz opcjonalnie klient.
/// </summary>
public sealed record CashMoveRequest(
    Guid PointOfSaleId,
    decimal Amount,
    string Description,
    Guid SourceId,
    Guid? CustomerId = null,
    string? CustomerName = null);

/// <summary>
/// Identyfikator i numer utworzonej operacji kasowej.
/// </summary>
public sealed record CashMoveResult(Guid OperationId, string Number);
