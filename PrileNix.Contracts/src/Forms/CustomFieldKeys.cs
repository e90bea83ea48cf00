namespace PrileNix.Contracts.Forms;

/// <summary>
/// Canonicalisation of the field key carried by a custom-field-backed
/// <c>CustomFieldLayoutItem</c>: the literal <c>"cf_"</c> (U+005F) prefix
/// followed by the bag key. Factory <c>LayoutItem</c> keys inside the same
/// JSON document do not carry the prefix, so the bare-prefix rule survives
/// the DB round-trip.
///
/// Wire shape is unchanged — the value still lives in the JSON document's
/// <c>Key</c> property — only its semantic interpretation is namespaced.
/// Consumers (demo, exporters, Zod schema, importer) apply the same rule.
/// </summary>
public static class CustomFieldKeys
{
    /// <summary>The bare-prefix every custom-field-backed key carries.</summary>
    public const string Prefix = "cf_";

    /// <summary>Builds the layout-item key for a bag key.</summary>
    public static string FieldKey(string customKey) => Prefix + customKey;

    /// <summary>
    /// Attempts to extract the bag key from a layout-item key. Returns
    /// <c>false</c> for null, empty, case-different, or factory-shaped keys.
    /// </summary>
    public static bool TryParse(string fieldKey, out string customKey)
    {
        // Ordinal match, so "CF_vat" is rejected while "cf_vat" yields "vat". On failure customKey
        // is empty, never null.
        customKey = fieldKey is not null && fieldKey.StartsWith(Prefix, StringComparison.Ordinal)
            ? fieldKey[Prefix.Length..]
            : string.Empty;
        // A bare "cf_" leaves an empty bag key and counts as failure, just like null or factory
        // keys.
        return customKey.Length > 0;
    }
}
