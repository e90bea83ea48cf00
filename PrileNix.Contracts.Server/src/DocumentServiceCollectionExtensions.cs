using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

using PrileNix.Contracts.Documents;

// Registering document types next to the module's command or query — not in a central list every
// module has to be edited in. A module adds `services.AddDocumentType(...)` to its
// AddXModule and forgets about it. Registrations land in DI as singletons.
/// <summary>
/// Registration of document types, their options and their numbering.
/// </summary>
public static class DocumentServiceCollectionExtensions
{
    /// <summary>
    /// Registers a document-type toggle that can be switched on or off.
    /// <paramref name="key"/> is the name of the setting.
    /// </summary>
    public static IServiceCollection AddDocumentTypeOption(
        this IServiceCollection services, string key, string labelKey, bool defaultValue, params string[] documentTypes) =>
        services.AddSingleton(new DocumentTypeOptionRegistration(key, labelKey, defaultValue, documentTypes));

    /// <summary>
    /// Fixed switch-group for a document type — a choice with no on/off toggle.
    /// </summary>
    public static IServiceCollection AddFixedDocumentTypeOption(
        this IServiceCollection services, string key, params string[] documentTypes) =>
        services.AddSingleton(new DocumentTypeFixedOptionRegistration(key, documentTypes));

    /// <summary>The numbering scopes a document type may be numbered by. <paramref name="byDefault"/>
    /// names the scope a brand-new database uses; <see cref="NumberingScope.None"/> is always offered.</summary>
    public static IServiceCollection AddDocumentTypeNumbering(
        this IServiceCollection services, string key, NumberingScope byDefault, params NumberingScope[] others)
    {
        // Year and the default scope are always added, duplicates dropped and the rest ordered by
        // enum value. With no others and byDefault Year the list is just [Year]; passing byDefault
        // again in others still lists it once.
        var scopes = others.Concat([NumberingScope.None, byDefault]).Distinct().Order().ToList();
        // Each call adds one more singleton. Consumers resolving all registrations see every call,
        // and a repeated key is not merged.
        return services.AddSingleton(new DocumentTypeNumberingRegistration(key, byDefault, scopes));
    }

    /// <summary>
    /// Registers a built-in document type.
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="key">The document type key</param>
    /// <param name="titleKey">The localization key of the title</param>
    /// <param name="kind">The document kind</param>
    /// <param name="symbol">The default symbol</param>
    /// <param name="format">The number format</param>
    /// <param name="period">The numbering period</param>
    /// <param name="scoped">Whether the number has a scope</param>
    /// <param name="canDisable">Whether the document type can be disabled</param>
    /// <param name="follows">The key of the document type this one's number follows, switching on or off with it</param>
    public static IServiceCollection AddDocumentType(
        this IServiceCollection services,
        string key,
        string titleKey,
        DocumentKind kind,
        string symbol,
        string? format = null,
        NumberingPeriod period = NumberingPeriod.None,
        bool scoped = false,
        bool canDisable = false,
        string? follows = null)
    {
        // Scoped format gets {SCOPE}; one without scope must not have one.
        format ??= scoped ? "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}" : "{SYMBOL}/{YYYY}/{N:6}";

        // The document type's default numbering must be valid from here, not only when someone first
        // numbers with it.
        var error = DocumentNumberFormat.Validate(symbol, format, period, scoped);
        if (error is not null)
            throw new ArgumentException(
                $"Invalid default numbering of document type '{key}': {error}.", nameof(format));

        // A type that follows another never gets its own switch. It turns on and off with the one
        // it follows, so canDisable is forced to false whenever follows is set.
        return services.AddSingleton(new DocumentTypeRegistration(
            key, titleKey, kind, symbol, format, period, scoped, canDisable && follows is null, follows));
    }
}
