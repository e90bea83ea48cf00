using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;

namespace PrileNix.Ksef.Server.Application;

/// <summary>Wspólny kontekst budowania faktury ZALICZKOWEJ (<c>TFR_DEPOSIT_INVOICE</c>): dane sprzedawcy, jednostek, płatności i powiązanych voucherów KSeF oraz klasyfikacja stawek VAT.</summary>
public sealed record FaContext(CompanyInfo Seller,   // dane sprzedawcy (nazwa/adres/NIP)
    string SellerNip,                                // NIP sprzedawcy (wiodący)
    IReadOnlyDictionary<Guid, string> Units,         // FromUnitId → nazwa jednostki
    PaymentKind? PaymentKind,                        // rodzaj zapłaty
    string BankAccount,                              // NrRB (IBAN) sprzedawcy
    IReadOnlyDictionary<string, (string KsefNumber, DateOnly IssueDate)> KsefDocuments, // numer+data vouchera KSeF
    DateTimeOffset Now,                              // wspólny zegar
    IReadOnlyDictionary<string, VatRateDto>? VatRates = null)  // słownik stawek; null ⇒ klasyfikacja wyłącznie po stawce
{
    // Nagłówek (Naglowek)
    public string SystemName { get; init; } = "PrileNix";   // SystemInfo, stała
    /// <summary>
    /// Init-only and on by default. Because the record is immutable, turning it off for one invoice
    /// takes a with expression.
    /// </summary>
    public bool CustomerOrderNumber { get; init; } = true;
    /// <summary>
    /// On by default, like CustomerOrderNumber.
    /// </summary>
    public bool LineDescriptions { get; init; } = true;
    /// <summary>
    /// Has no initializer, so notes stay off unless explicitly set to true.
    /// </summary>
    public bool DocumentNotes { get; init; }                  // Adnotacje

    /// <summary>
    /// Has no initializer, so it stays null unless set in an object initializer or a with
    /// expression; readers must handle null, not just an empty string.
    /// </summary>
    public string PaymentMethodName { get; init; }            // nazwa metody płatności; domyślnie brak
    // rodzaj zapłaty → (rodzaj, nazwa)
    public IReadOnlyDictionary<string, (PaymentKind Kind, string Name)> PaymentMethods { get; init; } =
        new Dictionary<string, (PaymentKind, string)>();

    /// <summary>Kategoria stawki VAT z zasilonego słownika. Brak słownika/wpisu ⇒ stawka 0 daje <see cref="VatRateKind.Domestic0"/>, inna <see cref="VatRateKind.Standard"/>.</summary>
    public VatRateKind KindOf(string? code, decimal rate)
        => VatRates != null && !string.IsNullOrWhiteSpace(code) && VatRates.TryGetValue(code, out var d)
            ? d.Kind
            : rate == 0 ? VatRateKind.Domestic0 : VatRateKind.Standard;

    /// <summary>Wartość <c>P_12</c> z tej samej klasyfikacji.</summary>
    public string P12(string? code, decimal rate) => VatRateKinds.KsefCode(KindOf(code, rate), rate);
}
