using System.Text.Json;
using PrileNix.Contracts.Localization;
using PrileNix.Domain;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Reading and writing the translation column. The storage is one document as a string:
/// {"de":{"name":"..."}} — not one column after every field times every language.
/// </summary>
public static class TranslationRules
{
    /// <summary>Normalizes the submitted translations into the stored document.</summary>
    /// <param name="translations">Translations per language and field.</param>
    /// <param name="fields">The known fields and their lengths.</param>
    /// <returns>The translation document as a JSON string.</returns>
    public static string Normalize(
        IReadOnlyDictionary<string, Dictionary<string, string>>? translations,
        IReadOnlyList<TranslatableField> fields)
    {
        // Ordinal sorted maps serialize languages and fields in the same order, whatever order
        // they were submitted in.
        var result = new SortedDictionary<string, SortedDictionary<string, string>>(StringComparer.Ordinal);

        foreach (var (language, values) in translations ?? new Dictionary<string, Dictionary<string, string>>())
        {
            // pl is refused as a translation language, along with malformed codes.
            if (!ContentTranslations.IsLanguageCode(language) || language == "pl")
                throw new DomainException("translation_language_invalid", language);

            var fieldValues = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (var (key, value) in values ?? [])
            {
                var field = fields.FirstOrDefault(f => f.Key == key)
                    ?? throw new DomainException("translation_field_invalid", key);

                // Null counts as empty, and the limit applies after trimming: with MaxLength 5, "
                // abcde  " is accepted.
                var trimmed = (value ?? "").Trim();
                if (trimmed.Length > field.MaxLength)
                    throw new DomainException("translation_too_long", language, field.MaxLength);

                if (trimmed.Length > 0) fieldValues[key] = trimmed;
            }

            // Blank values, and languages left with none, are dropped, so an empty submission
            // stores {}.
            if (fieldValues.Count > 0) result[language] = fieldValues;
        }

        // Counted after empty languages are dropped, so blank entries don't count toward the 60.
        if (result.Count > 60)
            throw new DomainException("translation_too_many", 60);

        return JsonSerializer.Serialize(result);
    }

    /// <summary>Reads the column back.</summary>
    /// <param name="json">The translation document as stored in the entity.</param>
    /// <returns>Translations per language and field.</returns>
    public static Dictionary<string, Dictionary<string, string>> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            // A stored literal null deserializes to null and also yields an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json) ?? [];
        }
        catch (JsonException)
        {
            // A damaged column must not fail the whole screen.
            return [];
        }
    }
}
