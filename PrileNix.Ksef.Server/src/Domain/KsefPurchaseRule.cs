/*
 * Stores per-seller defaults for KSeF purchases, keyed by a normalized ten-character seller NIP.
 * The constructor fixes the NIP once. Set then overwrites every other field from a save request,
 * but keeps the category, VAT deduction, point of sale, description and auto-registration only
 * when the kind is Cost.
 */
using PrileNix.Contracts;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Reguła przyjęć automatycznych — aggregate po NIP sprzedawcy. Przechowuje domyślną kategorię,
/// odliczenie VAT, punkt sprzedaży i opis dla zakupów od danego sprzedawcy.</summary>
public sealed class KsefPurchaseRule : AggregateRoot
{
    private KsefPurchaseRule() { }

    public KsefPurchaseRule(string sellerNip)
    {
        // A NIP that is not ten characters long after KsefPurchaseRules.NormalizeNip is rejected,
        // and the exception carries the original input.
        var nip = KsefPurchaseRules.NormalizeNip(sellerNip);
        if (nip.Length != 10) throw new DomainException("ksef_purchase_rule_nip", sellerNip);
        SellerNip = nip;
    }

    public string SellerNip { get; private set; } = "";

    public string SellerName { get; private set; } = "";

    public KsefPurchaseKind Kind { get; private set; }

    public Guid? CategoryId { get; private set; }

    public VatDeduction? Deduction { get; private set; }

    public Guid? PointOfSaleId { get; private set; }

    public string? Description { get; private set; }

    public bool AutoRegister { get; private set; }

    public bool IsActive { get; private set; }

    public string? UpdatedBy { get; private set; }

    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>Wersja wiersza.</summary>
    public uint Version { get; private set; }

    /// <summary>Zapis reguły z formularza; pola merytoryczne czyszczone wg typu.</summary>
    public void Set(SaveKsefPurchaseRuleRequest request, string by, DateTimeOffset now)
    {
        // For any kind other than Cost, the Cost-only fields are nulled and AutoRegister is forced
        // to false, so switching a rule away from Cost also clears them. IsActive is taken as sent
        // for every kind.
        var service = request.Kind == KsefPurchaseKind.Cost;

        SellerName = Guard.NotEmpty(request.SellerName, nameof(SellerName));
        Kind = request.Kind;
        CategoryId = service ? request.CategoryId : null;
        Deduction = service ? request.Deduction : null;
        PointOfSaleId = service ? request.PointOfSaleId : null;
        // A blank description is stored as null; any other description is trimmed.
        Description = service && !string.IsNullOrWhiteSpace(request.Description) ? request.Description.Trim() : null;
        AutoRegister = service && request.AutoRegister;
        IsActive = request.IsActive;
        UpdatedBy = by;
        UpdatedAt = now;
    }
}
