using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

/// <summary>KATMAN 2 — ŞARTLI ALANLAR: bir alanın uygulanması, ilişkili bir kaydın belirli bir alanının dolu olmasına bağlıdır.</summary>
public sealed record FieldCondition(string RelatedEntity, string FieldKey)
{
    /// <summary>İlişkili kayıt varsa ve <see cref="FieldKey"/> alanı doluysa koşul sağlanır.</summary>
    public bool IsMet(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? related)
        => related != null && related.TryGetValue(RelatedEntity, out var row) && !string.IsNullOrWhiteSpace(row.GetValueOrDefault(FieldKey));
}
