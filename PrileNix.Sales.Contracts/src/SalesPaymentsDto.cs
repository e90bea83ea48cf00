namespace PrileNix.Sales.Contracts;

// ============================================================
// Płatności — po stronie SPRZEDAŻY: rejestracja wpłat
// i terminy. Wpłaty wprowadzone w logistyce pozostają widoczne
// read-only (FromOrder).
// ============================================================

/// <summary>
/// Pojedyncza wpłata do dokumentu sprzedaży. FromOrder = wpłata
/// zapisana w logistyce (read-only).
/// </summary>
public sealed record SalesPaymentDto(
    Guid Id,
    DateOnly Date,
    decimal Amount,
    string PaymentMethod,
    string Note,
    Guid DocumentId,
    string DocumentNumber,
    bool FromOrder,
    string CreatedBy,
    DateTimeOffset CreatedAt);

/// <summary>
/// Stan płatności faktury: należność, wpłaty, zostaje do opłacenia,
/// status. DueDate = termin płatności (null, gdy brak).
/// Enabled=false ⇒ moduł płatności nieaktywny → UI bez bloku płatności.
/// </summary>
public sealed record DocumentPaymentsDto(
    bool Enabled,
    decimal Due,
    decimal Paid,
    decimal Remaining,
    SalesPaymentStatus Status,
    DateOnly? DueDate,
    IReadOnlyList<SalesPaymentDto> Payments)
{
    /// <summary>Moduł płatności nieaktywny — same zera, bez wpłat.</summary>
    public static readonly DocumentPaymentsDto Off = new(
        false, 0m, 0m, 0m, SalesPaymentStatus.None, null,
        Array.Empty<SalesPaymentDto>());
}

/// <summary>Czy tryb Płatności jest aktywny.</summary>
public sealed record SalesPaymentModeDto(bool Enabled);

/// <summary>
/// Wejście „Zarejestruj wpłatę" — manualna (wpłynęła z banku/gotówka
/// w kasie).
/// </summary>
public sealed class RegisterPaymentRequest
{
    /// <summary>
    /// Nullable so that a missing amount arrives as null instead of 0, which keeps an absent value
    /// apart from an explicit zero.
    /// </summary>
    public decimal? Amount { get; set; }

    /// <summary>
    /// Nullable for the same reason: an omitted date stays null rather than defaulting to
    /// DateOnly.MinValue.
    /// </summary>
    public DateOnly? Date { get; set; }

    public string? PaymentMethod { get; set; }

    public string? Note { get; set; }
}

/// <summary>
/// Wejście masowej rejestracji wpłat: zaznaczone
/// dokumenty + jedna data + forma.
/// </summary>
public sealed class RegisterPaymentsRequest
{
    /// <summary>
    /// Starts as an empty list, so a request without this field carries zero documents rather than
    /// null. Duplicate IDs are not removed here.
    /// </summary>
    public List<Guid> DocumentIds { get; set; } = [];

    public DateOnly? Date { get; set; }

    /// <summary>
    /// The bulk request has no amount field. Only this method and the date are given, and they are
    /// shared by every selected document.
    /// </summary>
    public string? PaymentMethod { get; set; }
}

/// <summary>
/// Wynik masowej rejestracji: Registered = dokumenty, dla których
/// zarejestrowano wpłatę; Skipped = dokumenty pominięte.
/// </summary>
public sealed record RegisterPaymentsResultDto(
    int Registered,
    int Skipped);
