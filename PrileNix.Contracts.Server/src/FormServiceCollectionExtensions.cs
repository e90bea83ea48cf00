using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>
/// Sugar <see cref="IServiceCollection"/> pour les formulaires : enregistrement des champs personnalisés,
/// des entités extensibles et des formulaires déclarés par un plugin.
/// </summary>
public static class FormServiceCollectionExtensions
{
    /// <summary>
    /// Champ personnalisé, identifié par sa CLÉ stable. <paramref name="appliesWhen"/> = défaut de visibilité.
    /// </summary>
    public static IServiceCollection AddCustomField(this PluginServiceContext context, string entityKey,
        string key, string labelKey, CustomFieldType type, bool required = false,
        IReadOnlyList<FormOptionDto>? options = null, FieldCondition? appliesWhen = null)
    {
        // Keys are 1 to 40 characters: a lowercase letter, then lowercase letters, digits or
        // underscores. "vat_rate2" passes, while "VatRate" or "2nd" throws before anything is
        // registered.
        if (!Regex.IsMatch(key, "^[a-z][a-z0-9_]{0,39}$"))
            throw new ArgumentException($"Invalid custom field key '{key}'.", nameof(key));

        // The manifest id is stored as the owning plugin. Null options become an empty array, so
        // the registration never holds null.
        return context.Services.AddSingleton(new PluginCustomFieldRegistration(
            context.Manifest.Id, entityKey, key, type, labelKey, required,
            options ?? Array.Empty<FormOptionDto>())
        { AppliesWhen = appliesWhen });
    }

    /// <summary>
    /// Champ personnalisé à <b>règles PROPRES</b>. Mêmes points d'emplacement que <see cref="AddCustomField"/>.
    /// </summary>
    public static IServiceCollection AddCustomField(this PluginServiceContext context, string entityKey,
        string key, string labelKey, CustomFieldType type, CustomFieldRules rules,
        FieldCondition? appliesWhen = null)
    {
        if (!Regex.IsMatch(key, "^[a-z][a-z0-9_]{0,39}$"))
            throw new ArgumentException($"Invalid custom field key '{key}'.", nameof(key));

        // This overload never marks the field required and never sets options. Only the given
        // rules and visibility condition travel with it.
        return context.Services.AddSingleton(new PluginCustomFieldRegistration(
            context.Manifest.Id, entityKey, key, type, labelKey, false, Array.Empty<FormOptionDto>())
        { Rules = rules, AppliesWhen = appliesWhen });
    }

    /// <summary>
    /// Champ personnalisé adossé à un <b>renvoi de dictionnaire</b> : <c>type = Select</c>.
    /// <paramref name="dictionary"/> doit être un dictionnaire RENVOYABLE (<see
    /// cref="Dictionaries.DictionaryNames.ForCustomFields"/>).
    /// </summary>
    public static IServiceCollection AddDictionaryCustomField(this PluginServiceContext context, string entityKey,
        string key, string labelKey, string dictionary, CustomFieldRules? rules = null, bool required = false)
    {
        if (!Regex.IsMatch(key, "^[a-z][a-z0-9_]{0,39}$"))
            throw new ArgumentException($"Invalid custom field key '{key}'.", nameof(key));
        // The key is checked first, so a bad key is reported even when the dictionary is also not
        // allowed.
        if (!Dictionaries.DictionaryNames.ForCustomFields.Contains(dictionary))
            throw new ArgumentException(
                $"Dictionary '{dictionary}' cannot be the source of a custom field.", nameof(dictionary));

        // The type is always Select here, whatever the caller wants. Options stay empty and the
        // field points at the dictionary instead.
        return context.Services.AddSingleton(new PluginCustomFieldRegistration(
            context.Manifest.Id, entityKey, key, CustomFieldType.Select, labelKey, required,
            Array.Empty<FormOptionDto>())
        { Rules = rules, Dictionary = dictionary });
    }

    /// <summary>Déclare une entité métier standalone possédée par le plugin.</summary>
    public static IServiceCollection AddExtensibleEntity(this IServiceCollection services, string key, string labelKey) =>
        services.AddSingleton(new ExtensibleEntityRegistration(key, labelKey));

    /// <summary>
    /// Formulaire déclaré par le plugin. `titleKey` est la CLÉ du titre. `entityKey` (optionnel) rattache
    /// le formulaire à une entité extensible enregistrée.
    /// </summary>
    public static FormBuilder AddForm(this IServiceCollection services, string key, string titleKey,
        string? entityKey = null)
    {
        var form = new FormRegistration { Key = key, TitleKey = titleKey, EntityKey = entityKey };
        // The registered instance and the one wrapped by the builder are the same object.
        services.AddSingleton(form);
        return new FormBuilder(form);
    }
}
