using System;
using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

/// <summary>KALICI form-alanı tanım satırı. <see cref="Labels"/> locale-indeksli insan-adı sözlüğü; frontend aktif dile göre okur.</summary>
public sealed record CustomFieldDto(Guid Id, string EntityKey, string Key, CustomFieldType Type, IReadOnlyDictionary<string, string> Labels, bool Required, bool IsActive, IReadOnlyList<FormOptionDto> Options)
{
    /// <summary>Alanı ekleyen eklenti; <c>null</c> = temel-kod tanımı — API doldurur.</summary>
    public string? OwnerPlugin { get; init; }

    /// <summary>Çakışan alan tipi, yoksa null — API doldurur.</summary>
    public CustomFieldType? ConflictType { get; init; }

    /// <summary>Alanı sağlayan eklenti şu an <b>KAPALI</b> mı — API doldurur.</summary>
    public bool PluginOff { get; init; }

    /// <summary>KATMAN 2 — ŞARTLI ALANLAR: bu alanın hangi ilişkili kaydın koşuluna bağlı olduğu. <c>null</c> = bağımsız alan.</summary>
    public FieldCondition? AppliesWhen { get; init; }

    /// <summary>
    /// Optional rule set for the field; null means no rules are attached to this definition.
    /// </summary>
    public CustomFieldRules? Rules { get; init; }

    /// <summary>
    /// Same role as Dictionary on the save request: the table set an option-set field draws from.
    /// Null when the field names none.
    /// </summary>
    public string? Dictionary { get; init; }
}
