using System.Globalization;
using System.Text.RegularExpressions;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
///     The registered notification templates — the sender asks for the key and gives the arguments, the texts do not appear in its code at all.
///     An unknown key is therefore found not at compilation, but by the exception thrown when it is asked for.
/// </summary>
public sealed partial class NotificationTemplates(
    IEnumerable<NotificationTemplateRegistration> registrations,
    LocalizationCatalog catalog)
{
    /// <summary>
    /// For a duplicated key the first registration wins and the others are dropped; keys are
    /// compared case-sensitively.
    /// </summary>
    private readonly Dictionary<string, NotificationTemplateRegistration> _templates = registrations
        .DistinctBy(t => t.Key)
        .ToDictionary(t => t.Key, StringComparer.Ordinal);

    public IReadOnlyCollection<NotificationTemplateRegistration> All => _templates.Values;

    public NotificationTemplateRegistration Get(string key)
        => _templates.TryGetValue(key, out var template)
            ? template
            : throw new NotFoundException("NotificationTemplate", key);

    /// <summary>The default text of the template in a language — from the localization catalog.</summary>
    public (string Subject, string Body) Defaults(string key, string language)
    {
        // GetCultureInfo throws for a culture name it does not know; the language is not checked
        // against the supported ones here.
        var culture = CultureInfo.GetCultureInfo(language);
        var subject = catalog.Find($"Notification.{key}.Subject", culture);
        var body = catalog.Find($"Notification.{key}.Body", culture);

        // Missing in the catalog — the key stands as the subject, the body stays empty.
        return (subject ?? key, body ?? "");
    }

    /// <summary>The default short text of the template in a language — null when the catalog has none.</summary>
    public string? DefaultShort(string key, string language)
    {
        var value = catalog.Find($"Notification.{key}.Short", CultureInfo.GetCultureInfo(language));
        // An empty catalog entry counts the same as a missing one.
        return value is { Length: > 0 } ? value : null;
    }

    /// <summary>The {Name} placeholder of a parameter.</summary>
    [GeneratedRegex(@"\{([A-Za-z][A-Za-z0-9_]*)\}")]
    private static partial Regex Placeholder();

    /// <summary>
    /// An unknown placeholder stays as written: with Count=3, "{Count} of {Total}" gives "3 of
    /// {Total}". Inserted values are not scanned again.
    /// </summary>
    public static string Render(string text, IReadOnlyDictionary<string, string> parameters)
        => Placeholder().Replace(text, m => parameters.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

    /// <summary>The language of the send — the requested one, else the current UI language; an unsupported one falls back to Polish.</summary>
    public static string Language(string? requested)
    {
        // Only the two-letter code of the UI culture is used, so pl-PL gives "pl".
        var language = requested ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return SupportedCultures.All.Contains(language) ? language : "pl";
    }
}
