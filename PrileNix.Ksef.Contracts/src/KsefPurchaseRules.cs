namespace PrileNix.Ksef.Contracts;

/// <summary>
/// Pure rules behind registering a fetched KSeF invoice as a cost document (S75) and the
/// central KSeF token (S85).
/// </summary>
public static class KsefPurchaseRules
{
    public const int MaxName = 300;        // chapter-18 Name limit
    public const int MaxDescription = 500;

    /// <summary>NIP with any decoration (PL-prefix, spaces, dashes) stripped to the 10 digits.</summary>
    public static string NormalizeNip(string? nip) =>
        new((nip ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>The deduction used: the confirmed one, else the category default, else FULL.</summary>
    public static PrileNix.Finance.Contracts.VatDeduction Deduction(
        PrileNix.Finance.Contracts.VatDeduction? given,
        PrileNix.Finance.Contracts.CostCategoryDto? category) =>
        given ?? category?.DefaultDeduction ?? PrileNix.Finance.Contracts.VatDeduction.Full;

    /// <summary>The single active centre when there is exactly one; otherwise none (must be chosen).</summary>
    public static Guid? OnlyCentre(IEnumerable<PrileNix.Finance.Contracts.CostCentreDto> centres)
    {
        // Take(2) stops enumerating once a second active centre appears, since two are enough to
        // rule out a unique one.
        var active = centres.Where(c => c.IsActive).Take(2).ToList();
        // No active centres and several active centres both give null, so the user must choose.
        return active.Count == 1 ? active[0].Id : null;
    }
}
