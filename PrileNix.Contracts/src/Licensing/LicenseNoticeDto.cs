using System;

namespace PrileNix.Contracts.Licensing;

/// <summary>Banner icinde okunacak lisans durumu.</summary>
public sealed record LicenseNoticeDto(
    LicenseState        State,
    LicenseModel?       Model,
    LicenseKind?        Kind,
    DateOnly?           ExpiresOn,
    int?                DaysLeft,    // suresi dolmus olsa bile donem-ici gun (negatif olur)
    DateOnly?           ReadOnlyFrom,
    bool                Warn)
{
    /// <summary>
    /// Declared outside the positional parameters, so callers may omit it; it then stays null,
    /// meaning unknown.
    /// </summary>
    public int? OfflineDays { get; init; }   // L-9: cevrimdisi kacinci gun (bilinmiyorsa null)
}
