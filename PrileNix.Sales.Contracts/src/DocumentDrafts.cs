using System;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Pozycja listy roboczych kopii dokumentów tego samego klienta.
/// </summary>
public sealed record DocumentDraftDto(
    Guid Id,
    DirectSaleRequest Request,
    string? CustomerName,
    DateTimeOffset UpdatedAt,
    string UpdatedBy);

/// <summary>
/// Dane potrzebne do autoryzowania zatwierdzenia roboczej kopii.
/// </summary>
public sealed class ApproveDraftRequest
{
    /// <summary>
    /// Nullable, so a request can leave the amount out; null is distinct from an explicit zero
    /// paid.
    /// </summary>
    public decimal? PaidAmount { get; set; }
    public string? PaymentMethod { get; set; }
    /// <summary>Drukarka paragonów wybrana dla automatycznego wydruku akceptacji.</summary>
    public Guid? ReceiptPrinterId { get; set; }
}
