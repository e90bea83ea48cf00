namespace PrileNix.Ksef.Contracts;

/// <summary>A KSeF service message (komunikat systemowy MF).</summary>
public sealed record KsefStatusMessageDto(
    string Category,
    string Title,
    string Text,
    DateTimeOffset? Start,
    DateTimeOffset? End);

/// <summary>KSeF status as shown in the header indicator: availability plus service messages.</summary>
public sealed record KsefStatusDto(
    KsefAvailability Availability,
    DateTimeOffset? CheckedAt,
    IReadOnlyList<KsefStatusMessageDto> Messages,
    // Counters for the purchases queue header button.
    bool Configured,
    string Environment,
    int Pending,
    int Rejected,
    int NewPurchases,
    // Lighthouse: the resolved policy and whether a super-admin override is active.
    bool LighthousePausesSending = true)
{
    /// <summary>
    /// Set outside the positional parameters, so only an object initializer or a with-expression
    /// can change it; otherwise it stays false.
    /// </summary>
    public bool LighthouseOverridden { get; init; }
}

/// <summary>Fetch my-purchases for a roughly three-month window (E26).</summary>
public sealed class KsefPurchaseFetchRequest
{
    /// <summary>
    /// Unset dates default to DateOnly.MinValue (0001-01-01). This type itself checks neither their
    /// order nor the length of the window.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
}

/// <summary>Reject a KSeF purchase with a MANDATORY reason (S83).</summary>
public sealed class KsefRejectRequest
{
    /// <summary>
    /// Defaults to empty rather than null, so an omitted reason reaches validation as "" and must
    /// be treated as missing.
    /// </summary>
    public string Reason { get; set; } = "";
}

/// <summary>
/// Accounting data confirmed when registering a KSeF purchase as a cost document (S75).
/// </summary>
public sealed class KsefRegisterCostRequest
{
    public Guid? PointOfSaleId { get; set; }
    public Guid? CategoryId { get; set; }

    /// <summary>Document description; falls back to the KSeF line item / document number.</summary>
    public string? Description { get; set; }

    /// <summary>VAT deduction class; null uses the category default.</summary>
    public PrileNix.Finance.Contracts.VatDeduction? Deduction { get; set; }

    /// <summary>Remember the settings for this NIP's next invoices.</summary>
    public bool Remember { get; set; }

    /// <summary>From now on auto-register invoices from this seller (standing instruction).</summary>
    public bool AutoRegister { get; set; }
}

/// <summary>Status of the centrally stored KSeF API token — NEVER the token itself (F78, S85).</summary>
public sealed record KsefTokenStatusDto(
    bool Stored,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy,
    string Environment,
    string? AnonymizedNip = null);

/// <summary>The KSeF token is configured on the plugin's settings page now (the
/// platform store encrypts it); this body shape survives only for the removed-in-v3 endpoint.</summary>
[Obsolete("The KSeF token is a secret of the plugin settings; removed in the next major version.")]
public sealed class SaveKsefTokenRequest
{
    public string Token { get; set; } = "";
}
