using System;

namespace PrileNix.Contracts.Settings;

/// <summary>A plugin that declares settings.</summary>
public sealed record PluginSettingsSummaryDto(
    string Key,
    string TitleKey,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy);

/// <summary>A secret a plugin declares. The value is never part of any response: a client
/// that saved a secret has nothing of it to show again, only whether one is present.</summary>
public sealed record SecretStatusDto(
    string Key,
    string LabelKey,
    bool Configured,
    DateTimeOffset? UpdatedAt = null,
    string? UpdatedBy = null)
{
    /// <summary>The longest value that may be stored.</summary>
    public const int MaxLength = 20_000;

    /// <summary>When the secret carries a file, the file types the dialogue that picks one
    /// offers. Null when the secret is text.</summary>
    public string? FileTypes { get; init; }
}

/// <summary>
/// Value is the secret itself and only travels inward, since SecretStatusDto reports just
/// Configured. SecretStatusDto.MaxLength, 20,000, is the longest value stored.
/// </summary>
public sealed class SavePluginSecretRequest
{
    public string Value { get; set; } = "";
}
