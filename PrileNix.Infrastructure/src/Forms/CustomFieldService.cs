using System.Text.Json;
using System.Text.RegularExpressions;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Lists;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Forms;

/// The definitions administered in Settings and the values the UI and the services
/// work on — the one way to read and write a record's extended information.
public sealed partial class CustomFieldService
(
    CoreDbContext db,
    IEnumerable<ExtensibleEntityRegistration> entities,
    IEnumerable<PluginCustomFieldRegistration> registrations,
    ListModelProvider lists,
    IStringLocalizer localizer,
    IHttpContextAccessor? http = null,
    PluginAvailability? plugins = null,
    IReferenceData? dictionaries = null
) : ICustomFieldService, ICustomFieldSetup
{
    private const int MaxTextLength = 1000;
    private const int MaxLabelLength = 100;
    private const int MaxPerEntity = 50;

    private readonly PluginCustomFieldRegistration[] _registrations = [.. registrations];

    public IReadOnlyList<ExtensibleEntityInfo> Entities { get; } =
    [
        .. entities.DistinctBy(e => e.Key).Select(e => new ExtensibleEntityInfo(e.Key, e.LabelKey)).OrderBy(e => e.Key),
    ];

    /// A field whose owning plugin is switched off is dormant: its definition stays,
    /// its value is kept, but it no longer shows or counts.
    private bool Dormant(CustomFieldDefinition definition) =>
        definition.OwnerPlugin is not null && !FieldWorks(_registrations, plugins, definition);

    /// Whether a field's plugin still supplies it and that plugin is switched on. Static,
    /// so that the start-up step can work the same rule before DI is built.
    internal static bool FieldWorks(IEnumerable<PluginCustomFieldRegistration> registrations, PluginAvailability? plugins, CustomFieldDefinition definition)
    {
        var owner = definition.OwnerPlugin;
        if (owner is null)
        {
            return true;
        }

        // A null availability service counts as enabled because `!= false` treats null as true.
        // The plugin must still register this exact entity and key.
        return registrations.Any(r => r.OwnerPlugin == owner && r.EntityKey == definition.EntityKey && r.Key == definition.Key)
            && (plugins?.IsEnabled(owner) != false);
    }

    private bool Works(CustomFieldDefinition definition) => definition.IsActive && !Dormant(definition);

    public Task<string?> NormalizeAsync(string entityKey, IReadOnlyDictionary<string, string?> values, string? existingJson = null, CancellationToken cancellationToken = default) =>
        NormalizeCoreAsync(entityKey, values, related: null, existingJson, cancellationToken);

    /// The values come grouped under their own entity, and a definition
    /// shows or not by those of the same person.
    public Task<string?> NormalizeAsync(string entityKey, IReadOnlyDictionary<string, string?> values, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string?>> related, string? existingJson = null, CancellationToken cancellationToken = default) =>
        NormalizeCoreAsync(entityKey, values, related, existingJson, cancellationToken);

    private async Task<string?> NormalizeCoreAsync(string entityKey, IReadOnlyDictionary<string, string?> values, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string?>>? related, string? existingJson, CancellationToken cancellationToken)
    {
        // Inactive definitions are loaded too, so the kept values of switched-off fields can be
        // found.
        var all = await db.CustomFields.AsNoTracking().Where(f => f.EntityKey == entityKey).ToListAsync(cancellationToken);

        // The conditional fields are met or not by the values the person put in — the same
        // rule whether it came from a form or from an import.
        var definitions = related is null ? all : all.Where(d => ConditionOf(d) is not { } p || p.IsMet(related)).ToList();

        // Never erased: what is set stays even if the field is switched off or the type changed.
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var existing = Read(existingJson);
        foreach (var (key, value) in existing)
        {
            // Only values of switched-off or dormant fields that still have a definition here
            // survive. Keys with no definition, or whose condition is not met, are dropped from
            // the result.
            if (value is not null && definitions.Any(d => d.Key == key && !Works(d)))
            {
                result[key] = value;
            }
        }

        // The values of the dictionaries the definitions offer choices from, read once.
        var codes = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        // Each dictionary name is queried once, however many fields use it.
        foreach (var name in definitions.Where(d => d.Type == CustomFieldType.Dictionary && d.Dictionary is not null).Select(d => d.Dictionary!).Distinct())
        {
            // With no reference data service, the set is empty. Only a value already stored on the
            // record then passes.
            codes[name] = dictionaries is null
                ? new HashSet<string>()
                : (await dictionaries.GetOptionsAsync(name, null, cancellationToken)).Select(o => o.Value).ToHashSet(StringComparer.Ordinal);
        }

        var failures = new List<ValidationFailure>();
        foreach (var definition in definitions.Where(Works))
        {
            // A null map or a missing key is treated as an empty value.
            var proposed = values is not null && values.TryGetValue(definition.Key, out var raw) ? raw?.Trim() : null;
            var propertyName = "CustomFields." + definition.Key;
            var rules = RulesOf(definition);

            // A field that may not be changed takes what is there now, whatever came in.
            var before = existing.GetValueOrDefault(definition.Key);
            var allowed = definition.Dictionary is { } dictionaryName && codes.TryGetValue(dictionaryName, out var found) ? found : null;
            // && binds tighter than ||, so a field is locked when the user lacks either its edit
            // or its view permission; missing view permission alone also prevents changes.
            if (rules?.EditPermission is { } edit && !MayChange(edit) || rules?.ViewPermission is { } view && !MayChange(view))
            {
                // Resubmitting the stored value is accepted and is compared after normalising. For
                // a Number field, "1e3" becomes "1000", which matches a stored "1000".
                if (!string.IsNullOrEmpty(proposed) && NormalizeValue(definition, proposed, allowed, before) != before)
                {
                    failures.Add(new ValidationFailure(propertyName, localizer["Forms.CustomField.NoPermission"]));
                    continue;
                }

                // An empty value on a locked field neither clears it nor fails as required; the
                // stored value is carried over.
                if (before is not null)
                {
                    result[definition.Key] = before;
                }

                continue;
            }

            // Input is trimmed, so whitespace only counts as empty. An optional field left empty
            // is not written, which clears any value it had.
            if (string.IsNullOrEmpty(proposed))
            {
                if (definition.Required)
                {
                    failures.Add(new ValidationFailure(propertyName, localizer["Validation.Required"]));
                }

                continue;
            }

            // A dictionary value that was already there is kept even if the dictionary no longer offers it.
            var normalized = NormalizeValue(definition, proposed, allowed, before);
            if (normalized is null)
            {
                failures.Add(new ValidationFailure(propertyName, localizer["Validation.InvalidValue"]));
                continue;
            }

            if (rules is not null && definition.Type == CustomFieldType.Number)
            {
                // Cannot fail: normalized was produced by decimal.ToString with the invariant
                // culture.
                var error = RuleError(rules, decimal.Parse(normalized, System.Globalization.CultureInfo.InvariantCulture));
                if (error is not null)
                {
                    failures.Add(new ValidationFailure(propertyName, error));
                    continue;
                }
            }

            result[definition.Key] = normalized;
        }

        // All fields are checked before throwing, so one exception reports every failing field and
        // nothing is saved in part.
        if (failures.Count > 0)
        {
            throw new ValidationException(failures);
        }

        return JsonSerializer.Serialize(result);
    }

    public Dictionary<string, string?> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }

        try
        {
            // JSON that is not a flat string map, such as a numeric value, throws JsonException
            // and reads as empty. A literal null also reads as empty.
            return JsonSerializer.Deserialize<Dictionary<string, string?>>(json) ?? new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// What a plugin field is governed by, on top of the rules saved for it.
    private CustomFieldRules? RulesOf(CustomFieldDefinition definition) => _registrations
        .FirstOrDefault(r => r.EntityKey == definition.EntityKey && r.Key == definition.Key && r.OwnerPlugin == definition.OwnerPlugin)?.Rules;

    /// The same permissions the pages ask for; work with no user behind it
    /// may change everything.
    private bool MayChange(string permission)
    {
        var user = http?.HttpContext?.User;
        // The claim type and value must match exactly. Without an HTTP context, every permission
        // is granted.
        return user is null || user.HasClaim("permission", permission);
    }

    private string? RuleError(CustomFieldRules rules, decimal value)
    {
        if (rules.WholeNumber && value != decimal.Truncate(value))
        {
            return localizer["Forms.CustomField.WholeNumber"];
        }

        // Comparisons with a null bound are false, so a missing Min or Max never fails.
        if (value < rules.Min || value > rules.Max)
        {
            // "0.####" shows at most four decimals: 2.5 shows as "2.5", 10 as "10" and 1.23456 as
            // "1.2346". A missing bound is shown as an infinity sign.
            return localizer["Validation.Range", rules.Min?.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) ?? "−∞",
                rules.Max?.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture) ?? "∞"].Value;
        }

        return null;
    }

    /// Leaves out the values of plugin fields the current user may not see.
    public Dictionary<string, string?> ForViewer(string entityKey, Dictionary<string, string?> values)
    {
        // Only the view permission hides a value here. The dictionary passed in is changed and
        // returned as the same instance.
        foreach (var registration in _registrations.Where(r => r.EntityKey == entityKey && r.Rules?.ViewPermission is not null && !MayChange(r.Rules.ViewPermission)))
        {
            values.Remove(registration.Key);
        }

        return values;
    }

    /// What a plugin field is governed by to be seen — the same answer the form gets,
    /// asked about a definition rather than about the values of a single form.
    internal static string? ViewPermissionOf(IEnumerable<PluginCustomFieldRegistration> registrations, CustomFieldDefinition definition) =>
        registrations.FirstOrDefault(r => r.EntityKey == definition.EntityKey && r.Key == definition.Key && r.OwnerPlugin == definition.OwnerPlugin)?.Rules?.ViewPermission;

    /// The value in the one form the whole system holds: culture-neutral.
    /// null when it cannot be held.
    private static string? NormalizeValue(CustomFieldDefinition definition, string raw, IReadOnlySet<string>? allowed = null, string? before = null)
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        switch (definition.Type)
        {
            case CustomFieldType.Text:
                // Too long text is rejected rather than cut, unlike labels.
                return raw.Length <= MaxTextLength ? raw : null;
            case CustomFieldType.Number:
                // Float allows a decimal point and an exponent but not thousands separators, so
                // "1,5" is rejected. Values beyond the decimal range fail to parse and count as
                // invalid.
                if (!decimal.TryParse(raw, System.Globalization.NumberStyles.Float, invariant, out var number))
                {
                    return null;
                }

                // Scale is kept, so "2.50" stays "2.50" and differs from a stored "2.5".
                return number.ToString(invariant);
            case CustomFieldType.Date:
                if (DateOnly.TryParseExact(raw, "yyyy-MM-dd", invariant, System.Globalization.DateTimeStyles.None, out var day))
                {
                    return day.ToString("yyyy-MM-dd", invariant);
                }

                // A full date and time is read as UTC and only its day is kept.
                return DateTimeOffset.TryParse(raw, invariant, System.Globalization.DateTimeStyles.AssumeUniversal, out var moment)
                    ? DateOnly.FromDateTime(moment.UtcDateTime).ToString("yyyy-MM-dd", invariant)
                    : null;
            case CustomFieldType.Checkbox:
                // bool.TryParse ignores case, so "TRUE" is stored as "true".
                return bool.TryParse(raw, out var flag) ? flag ? "true" : "false" : null;
            case CustomFieldType.Select:
                // Exact ordinal match against the trimmed option values.
                return OptionsOf(definition).Any(o => o.Value == raw) ? raw : null;
            case CustomFieldType.Dictionary:
                // A value that was already there stays: a record filled in while the dictionary
                // still offered it is not rejected by saving it again.
                if (raw != before && (allowed is null || !allowed.Contains(raw)))
                {
                    return null;
                }

                return raw;
            default:
                return null;
        }
    }

    /// <summary>
    /// Leaves out switched-off and dormant fields.
    /// </summary>
    public Task<IReadOnlyList<CustomFieldDto>> GetFieldsAsync(string entityKey, CancellationToken cancellationToken = default) => GetAsync(entityKey, activeOnly: true, cancellationToken);

    public async Task<IReadOnlyList<CustomFieldDto>> GetAsync(string entityKey, bool activeOnly, CancellationToken cancellationToken) =>
        (await db.CustomFields.AsNoTracking()
            .Where(f => f.EntityKey == entityKey && (!activeOnly || f.IsActive))
            .OrderBy(f => f.Order).ThenBy(f => f.Key)
            .ToListAsync(cancellationToken))
        .Where(d => !activeOnly || !Dormant(d))
        .Select(d => ToDto(d) with { IsActive = Works(d), ConflictType = CustomFieldProvisioner.Conflict(_registrations, d), Rules = RulesOf(d), PluginOff = Dormant(d) })
        .ToList();

    /// Creates a definition with this key only if there is none.
    public async Task EnsureTextFieldAsync(string entityKey, string key, string label, CancellationToken cancellationToken = default)
    {
        // Any existing definition with this key, active or not, stops creation.
        if (await db.CustomFields.AnyAsync(f => f.EntityKey == entityKey && f.Key == key, cancellationToken))
        {
            return;
        }

        // The label goes in under "pl" only. If that culture is not supported, CleanLabels yields
        // null and creation fails.
        await CreateAsync(entityKey, new SaveCustomFieldRequest { Key = key, Type = CustomFieldType.Text, Labels = new() { ["pl"] = label } }, cancellationToken);
    }

    public async Task<CustomFieldDto> CreateAsync(string entityKey, SaveCustomFieldRequest request, CancellationToken cancellationToken)
    {
        RequireEntity(entityKey);

        var key = (request.Key ?? "").Trim();
        if (!KeyPattern().IsMatch(key))
        {
            throw new DomainException("custom_field_invalid_key");
        }

        if (await db.CustomFields.AnyAsync(f => f.EntityKey == entityKey && f.Key == key, cancellationToken))
        {
            throw new DomainException("custom_field_key_taken", key);
        }

        // Inactive and dormant definitions count toward the limit of 50.
        if (await db.CustomFields.CountAsync(f => f.EntityKey == entityKey, cancellationToken) >= MaxPerEntity)
        {
            throw new DomainException("custom_field_limit", MaxPerEntity);
        }

        // The first field of an entity gets order 1; each later one gets the current maximum plus
        // one.
        var order = await db.CustomFields.Where(f => f.EntityKey == entityKey).MaxAsync(f => (int?)f.Order, cancellationToken) ?? 0;
        var definition = new CustomFieldDefinition { EntityKey = entityKey, Key = key, Type = request.Type, Order = order + 1 };
        Apply(definition, request);
        db.CustomFields.Add(definition);
        await db.SaveChangesAsync(cancellationToken);
        // Runs after the save, so list models are rebuilt with the new definition.
        lists.Invalidate();
        return ToDto(definition);
    }

    public async Task<CustomFieldDto> UpdateAsync(Guid id, SaveCustomFieldRequest request, CancellationToken cancellationToken)
    {
        var definition = await db.CustomFields.FindAsync([id], cancellationToken) ?? throw new NotFoundException("CustomField", id);
        // Stored values are normalised by type, so a new type would misread them.
        if (definition.Type != request.Type)
        {
            throw new DomainException("custom_field_type_immutable");
        }

        // Fixed from the first saved choice: new choices offered from a changed
        // dictionary would write the same column with a different meaning behind it.
        if (definition.Type == CustomFieldType.Dictionary && request.Dictionary is not null && request.Dictionary != definition.Dictionary)
        {
            throw new DomainException("custom_field_dictionary_immutable");
        }

        // Forces the stored dictionary into the request, so an update that sends none still keeps
        // it through Apply.
        request.Dictionary = definition.Dictionary;

        // What a plugin fixes for itself cannot be changed: whether the field is on,
        // whether it is required and its choices.
        if (definition.OwnerPlugin is { } owner)
        {
            // Taken before Apply, which replaces options, Required and IsActive on the same
            // instance.
            var ownedOptions = OptionsOf(definition).Select(o => o.Value).ToList();
            var wasRequired = definition.Required;
            var wasActive = definition.IsActive;

            Apply(definition, request);

            // While its plugin is off, the field's own state stands as it was.
            if (Dormant(definition))
            {
                // Whatever the request says, the on/off state of a dormant field is not changed.
                definition.IsActive = wasActive;
            }

            // Apply has just overwritten these. An owned field must stay on and keep its required
            // flag and the same option values in the same order. Labels remain editable.
            if (!definition.IsActive || definition.Required != wasRequired
                || !OptionsOf(definition).Select(o => o.Value).SequenceEqual(ownedOptions))
            {
                throw new DomainException("custom_field_owned", owner);
            }
        }
        else
        {
            Apply(definition, request);
        }

        await db.SaveChangesAsync(cancellationToken);
        lists.Invalidate();
        return ToDto(definition);
    }

    public void RequireEntity(string entityKey)
    {
        if (Entities.All(e => e.Key != entityKey))
        {
            throw new NotFoundException("ExtensibleEntity", entityKey);
        }
    }

    private static void Apply(CustomFieldDefinition definition, SaveCustomFieldRequest request)
    {
        var labels = CleanLabels(request.Labels) ?? throw new DomainException("custom_field_label_required");
        definition.Labels = JsonSerializer.Serialize(labels);
        definition.Required = request.Required;
        definition.IsActive = request.IsActive;

        var options = new List<FormOptionDto>();
        if (definition.Type == CustomFieldType.Select)
        {
            foreach (var option in request.Options ?? [])
            {
                var value = option.Value?.Trim();
                // Option values must be non-empty after trimming, at most 100 characters long and
                // unique.
                if (string.IsNullOrEmpty(value) || value.Length > MaxLabelLength || options.Any(o => o.Value == value))
                {
                    throw new DomainException("custom_field_invalid_options");
                }

                // An option without a usable label is labelled with its own value under "en".
                options.Add(new(value, null, CleanLabels(option.Labels) ?? new() { ["en"] = value }));
            }

            if (options.Count == 0)
            {
                throw new DomainException("custom_field_invalid_options");
            }
        }

        if (definition.Type == CustomFieldType.Dictionary)
        {
            // Only dictionaries listed for custom fields are accepted.
            definition.Dictionary = request.Dictionary is { } code && DictionaryNames.ForCustomFields.Contains(code)
                ? code
                : throw new DomainException("custom_field_dictionary_required");
        }
        else
        {
            definition.Dictionary = null;
        }

        // Types other than Select store an empty option list.
        definition.Options = JsonSerializer.Serialize(options, ApiJson.Options);
    }

    /// Per culture, a label with content: an empty one counts as not given,
    /// longer than fits in the column counts as given with the overflow cut off.
    public static Dictionary<string, string>? CleanLabels(IReadOnlyDictionary<string, string> labels)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (cultureCode, rawLabel) in labels ?? new Dictionary<string, string>())
        {
            var label = rawLabel?.Trim();
            if (SupportedCultures.All.Contains(cultureCode) && !string.IsNullOrEmpty(label))
            {
                // A label longer than 100 characters keeps its first 100; for example, 130
                // characters become 100. Unsupported culture codes are dropped without an error.
                result[cultureCode] = label.Length > MaxLabelLength ? label[..MaxLabelLength] : label;
            }
        }

        // null means no usable label, which Apply turns into an error.
        return result.Count > 0 ? result : null;
    }

    public static CustomFieldDto ToDto(CustomFieldDefinition definition) => new(
        definition.Id,
        definition.EntityKey,
        definition.Key,
        definition.Type,
        JsonSerializer.Deserialize<Dictionary<string, string>>(definition.Labels) ?? new(),
        definition.Required,
        definition.IsActive,
        OptionsOf(definition))
    { OwnerPlugin = definition.OwnerPlugin, AppliesWhen = ConditionOf(definition), Dictionary = definition.Dictionary };

    /// The condition under which a field applies, as saved with its definition.
    public static FieldCondition? ConditionOf(CustomFieldDefinition definition) =>
        string.IsNullOrWhiteSpace(definition.Condition)
            ? null
            : JsonSerializer.Deserialize<FieldCondition>(definition.Condition, ApiJson.Options);

    private static List<FormOptionDto> OptionsOf(CustomFieldDefinition definition) =>
        JsonSerializer.Deserialize<List<FormOptionDto>>(definition.Options, ApiJson.Options) ?? [];

    /// <summary>
    /// Keys are 1 to 40 characters, start with a lowercase letter, and continue with lowercase
    /// letters, digits or underscores. "Name" is rejected.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,39}$")]
    private static partial Regex KeyPattern();
}
