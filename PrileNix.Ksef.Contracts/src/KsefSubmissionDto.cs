namespace PrileNix.Ksef.Contracts;

/// <summary>Zgłoszenie wysyłki dokumentu do KSeF.</summary>
/// <param name="KsefNumber">Numer KSeF — obecny dopiero po zaakceptowaniu faktury.</param>
/// <param name="AcceptedAt">Data przyjęcia przez KSeF.</param>
/// <param name="VerificationUrl">Adres weryfikacji faktury w KSeF (Link Weryfikacyjny) — obecny po nadaniu numeru KSeF.</param>
public sealed record KsefSubmissionDto(
    Guid Id,
    Guid DocumentId,
    string DocumentNumber,
    KsefSubmissionStatus Status,
    string? KsefNumber,
    DateTimeOffset? AcceptedAt,
    string? Message,
    int Attempts,
    DateTimeOffset CreatedAt,
    string? VerificationUrl);
