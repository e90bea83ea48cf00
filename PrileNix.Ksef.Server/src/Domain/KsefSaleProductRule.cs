/*
 * Maps a key derived from a sales line to a chosen product, and KeyOf builds that key.
 */
using PrileNix.Domain;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Zapamiętany wybór produktu dla pozycji sprzedażowej FA(3), po kluczu <see cref="KeyOf"/>:
/// indeks pozycji albo, gdy go brak, znormalizowana nazwa.</summary>
public sealed class KsefSaleProductRule : Entity
{
    public const int MaxKey = 300;

    private KsefSaleProductRule() { }

    public KsefSaleProductRule(string key, Guid productId, DateTimeOffset now)
    {
        Key = key;
        ProductId = productId;
        UpdatedAt = now;
    }

    public string Key { get; private set; } = "";

    public Guid ProductId { get; private set; }

    public DateTimeOffset UpdatedAt { get; private set; }

    public void Change(Guid productId, DateTimeOffset now) => (ProductId, UpdatedAt) = (productId, now);

    public static string KeyOf(string? index, string name)
    {
        // The index takes precedence over the name. For example, with no index and the name "
        // Usługa   serwisowa ", raw is "n:  Usługa   serwisowa ". Collapsing whitespace runs and
        // uppercasing then give "N: USŁUGA SERWISOWA".
        var raw = string.IsNullOrWhiteSpace(index) ? "n:" + name : "i:" + index;
        var normalized = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        // Keys are capped at MaxKey characters, so long names that share their first 300
        // characters share one rule.
        return normalized.Length <= MaxKey ? normalized : normalized[..MaxKey];
    }
}
