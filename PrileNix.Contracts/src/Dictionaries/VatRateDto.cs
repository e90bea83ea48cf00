namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Sposób oznaczenia stawki na fakturze (kod <c>P_12</c>). Rubryki „nie podlega"
/// rozbito na dwa rodzaje: miejsce świadczenia poza terytorium kraju („np I")
/// oraz art. 100 ust. 1 pkt 4 ustawy („np II").
/// </summary>
public enum VatRateKind
{
    /// <summary>
    /// Stawka procentowa. Kod to <see cref="VatRateDto.Rate"/>.
    /// </summary>
    Standard,

    /// <summary>„0 KR" — dostawa krajowa opodatkowana stawką 0 %.</summary>
    Domestic0,

    /// <summary>„0 WDT" — wewnątrzwspólnotowa dostawa towarów.</summary>
    IntraCommunity0,

    /// <summary>„0 EX" — eksport.</summary>
    Export0,

    /// <summary>„zw" — zwolnienie z VAT.</summary>
    Exempt,

    /// <summary>„np I" — nie podlega, miejsce świadczenia poza terytorium kraju.</summary>
    NotSubjectAbroad,

    /// <summary>„np II" — nie podlega, art. 100 ust. 1 pkt 4.</summary>
    NotSubjectArt100,

    /// <summary>„oo" — procedura odwrotnego obciążenia.</summary>
    ReverseCharge,
}

/// <summary>
/// Stawka VAT ze słownika: kod, procent, nazwy per kultura, okres obowiązywania
/// i sposób oznaczenia na fakturze.
/// </summary>
/// <param name="Code">Kod słownikowy.</param>
/// <param name="Rate">Stawka w procentach; <c>0</c> dla wpisu zwolnionego.</param>
/// <param name="Names">Nazwa per kultura (np. „VAT 23", „Zwolnione z VAT").</param>
/// <param name="ValidFrom">Dzień rozpoczęcia obowiązywania; <c>null</c> = bez ograniczenia.</param>
/// <param name="ValidTo">Dzień zakończenia obowiązywania; <c>null</c> = bez ograniczenia.</param>
/// <param name="IsActive">Znacznik „Aktywny".</param>
/// <param name="Order">Kolejność wyświetlania.</param>
/// <param name="Kind">Sposób oznaczenia na fakturze (<c>P_12</c>); domyślnie
/// <see cref="VatRateKind.Standard"/> — stawka procentowa.</param>
/// <param name="ExemptionBasis">Podstawa zwolnienia; <c>null</c> gdy brak.</param>
public sealed record VatRateDto(
    string Code,
    decimal Rate,
    IReadOnlyDictionary<string, string> Names,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive,
    int Order,
    VatRateKind Kind = VatRateKind.Standard,
    string? ExemptionBasis = null)
{
    /// <summary>
    /// Czy wpis obowiązuje na dzień <paramref name="day"/> — <c>IsActive</c> i mieści
    /// się w przedziale dat (granice włącznie).
    /// </summary>
    public bool IsValidOn(DateOnly day)
        => IsActive && (ValidFrom is null || ValidFrom <= day) && (ValidTo is null || ValidTo >= day);
}

/// <summary>Mapowanie <see cref="VatRateKind"/> na kody stawek na fakturze i z powrotem.</summary>
public static class VatRateKinds
{
    /// <summary>Czy rodzaj stawki ma wartość procentową (tylko <see cref="VatRateKind.Standard"/>).</summary>
    public static bool HasValue(VatRateKind kind) => kind == VatRateKind.Standard;

    /// <summary>Kod <c>P_12</c> na wiersz faktury. <paramref name="rate"/> używane tylko dla <see cref="VatRateKind.Standard"/>.</summary>
    public static string KsefCode(VatRateKind kind, decimal rate) => kind switch
    {
        VatRateKind.Domestic0 => "0 KR",
        VatRateKind.IntraCommunity0 => "0 WDT",
        VatRateKind.Export0 => "0 EX",
        VatRateKind.Exempt => "zw",
        VatRateKind.NotSubjectAbroad => "np I",
        VatRateKind.NotSubjectArt100 => "np II",
        VatRateKind.ReverseCharge => "oo",
        _ => rate == 0m ? "0 KR" : DictionaryRules.RateValue(rate),
    };

    /// <summary>Odwrotność <see cref="KsefCode"/> — przy imporcie faktury z KSeF.</summary>
    public static VatRateKind? FromKsefCode(string? code) => code?.Trim() switch
    {
        "0 KR" or "0" => VatRateKind.Domestic0,
        "0 WDT" => VatRateKind.IntraCommunity0,
        "0 EX" => VatRateKind.Export0,
        "zw" => VatRateKind.Exempt,
        "np I" or "np" => VatRateKind.NotSubjectAbroad,
        "np II" => VatRateKind.NotSubjectArt100,
        "oo" => VatRateKind.ReverseCharge,
        _ => null,
    };
}
