/*
 * Helpers for text holding several email addresses: split it, run a light syntax check on one
 * address, or pick a documents address list over a fallback; also a flag definition record whose
 * key must follow a short lowercase format.
 */
using System.Text.Json.Serialization;

namespace PrileNix.Sales.Contracts;

public static class DocumentsEmails
{
    public static IReadOnlyList<string> Split(string? value) =>
        (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool IsValid(string address)
    {
        if (address.Length > 254 || address.Any(char.IsWhiteSpace))
            return false;

        var at = address.IndexOf('@');
        // Requires exactly one '@' and at least one character before it.
        if (at <= 0 || at != address.LastIndexOf('@'))
            return false;

        var domain = address.Substring(at + 1);
        return domain.Length > 2 && domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    public static string For(string? documentsEmail, string email)
    {
        var addresses = Split(documentsEmail);
        // The split addresses are rejoined without calling IsValid, so invalid entries pass
        // through.
        return addresses.Count > 0 ? string.Join(", ", addresses) : email;
    }
}

public sealed record SalesDocumentFlagDefinition(
    string Key,
    string LabelKey,
    IReadOnlyList<SalesDocumentType> Types,
    string? Permission = null)
{
    public const int MaxKey = 40;

    /// <summary>
    /// "late-fee_2" passes; "2fee", "Fee" and any key over 40 characters fail.
    /// </summary>
    public static bool IsValidKey(string? key) => !string.IsNullOrEmpty(key) && key.Length <= MaxKey && char.IsAsciiLetterLower(key[0]) && key.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '_');
}
