namespace PrileNix.Finance.Contracts;

/// <summary>
/// Kody VAT kosztów oraz wyliczanie stawki, VAT należnego i VAT do odliczenia.
/// </summary>
public static class CostVat
{
    /// <summary>Kody zwolnione/niepodlegające — VAT = 0.</summary>
    public const string Exempt = "zw";
    public const string NotSubject = "np";
    public const string NotSubjectArt100 = "np2";
    public const string ReverseCharge = "oo";

    /// <summary>Kody o stawce 0.</summary>
    public const string IntraCommunity = "0wdt";
    public const string Export = "0ex";

    /// <summary>Kody bez VAT.</summary>
    public static readonly IReadOnlyList<string> WithoutVat =
    [
        Exempt, NotSubject, NotSubjectArt100, ReverseCharge,
    ];

    /// <summary>
    /// Stawka z kodu: kody bez VAT → 0, 0wdt/0ex → 0, [0,100] → liczba; NULL/nierozpoznany → null.
    /// </summary>
    public static decimal? RateOf(string? code)
    {
        // These codes are not numbers, so they are matched before parsing. The exempt ones still
        // return 0 here, and HasVat keeps their VAT at zero.
        if (code is Exempt or NotSubject or NotSubjectArt100 or ReverseCharge or IntraCommunity or Export)
            return 0;

        // InvariantCulture makes "8.5" parse the same on any server culture. Null, text or a rate
        // outside 0–100 gives null, which VatOf turns into zero VAT. Example: net 100.05 at code
        // "23" gives 23.0115, rounded to 23.01.
        return decimal.TryParse(code, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out var rate)
               && rate >= 0 && rate <= 100
            ? rate
            : null;
    }

    /// <summary>Czy kod niesie VAT (dla kodów bez VAT = false).</summary>
    public static bool HasVat(string? code)
        => code is not (Exempt or NotSubject or NotSubjectArt100 or ReverseCharge);

    /// <summary>
    /// VAT należny z netta: zaokrąglenie AwayFromZero do grosza; brak stawki → 0.
    /// </summary>
    public static decimal VatOf(decimal net, string? code)
        => HasVat(code) && RateOf(code) is { } rate
            ? Math.Round(net * rate / 100m, 2, MidpointRounding.AwayFromZero)
            : 0m;

    /// <summary>
    /// VAT do odliczenia: VatDeduction.Full → pełny VAT; VatDeduction.Half → połowa
    /// zaokrąglona AwayFromZero do grosza; pozostałe → 0.
    /// </summary>
    public static decimal Deductible(decimal vat, VatDeduction deduction)
        => deduction switch
        {
            VatDeduction.Full => vat,
            VatDeduction.Half => Math.Round(vat / 2m, 2, MidpointRounding.AwayFromZero),
            _ => 0m,
        };

    /// <summary>Kod rozpoznany (jak przy zapisie: po Trim i małymi literami ma stawkę).</summary>
    public static bool IsKnownCode(string? code) => RateOf(Normalize(code)) is not null;

    /// <summary>Kod bez VAT (zw, np, np2, oo) — VAT musi być 0.</summary>
    public static bool IsNoVat(string? code) => !HasVat(Normalize(code));

    private static string? Normalize(string? code) => code?.Trim().ToLowerInvariant();

    /// <summary>Tolerancja zgodności kwot (0.05).</summary>
    public const decimal Tolerance = 0.05m;
}
