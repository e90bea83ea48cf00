namespace PrileNix.Contracts.Localization;

/// <summary>One human-entered text field held in every supported language.</summary>
public sealed record TranslatableField(string Key, string LabelKey, int MaxLength, bool Multiline = false);
