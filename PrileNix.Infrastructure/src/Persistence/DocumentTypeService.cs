using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>
/// The document types the host composed: their numbering settings, their
/// counters, their options and whether each is enabled. What a type means
/// stays with the module that registered it.
/// </summary>
public sealed class DocumentTypeService(
    IEnumerable<DocumentTypeRegistration> registrations,
    IEnumerable<DocumentTypeOptionRegistration> optionRegistrations,
    CoreDbContext db,
    IBusinessCalendar calendar,
    TimeProvider clock,
    // None: nothing keeps a type from being disabled.
    IEnumerable<IDocumentTypeUsage>? usages = null,
    // Filters out the types, usages and scope sources of plugins that are
    // not available.
    PluginAvailability? availability = null,
    IEnumerable<DocumentTypeFixedOptionRegistration>? fixedOptions = null,
    IEnumerable<IDocumentTypeScopes>? scopes = null,
    IEnumerable<DocumentTypeNumberingRegistration>? numberings = null,
    // Sources of the codes a numbering scope runs over.
    IEnumerable<INumberingScopeSource>? scopeSources = null)
    : IDocumentTypeOptions, IDocumentTypeAvailability
{
    // Every available type with its numbering, its next number, its options
    // and whether it is enabled.
    public async Task<IReadOnlyList<DocumentTypeDto>> GetAsync(CancellationToken cancellationToken)
    {
        var stored = (await db.DocumentTypes.AsNoTracking().ToDictionaryAsync(t => t.Key, cancellationToken))!;
        var options = await db.DocumentTypeOptions.AsNoTracking().ToListAsync(cancellationToken);
        var disabled = await DisabledAsync(cancellationToken);
        var today = calendar.Today;

        var list = new List<DocumentTypeDto>();
        // Kind first and then ordinal key, so the list order does not depend on registration order
        // or culture.
        foreach (var type in Available.OrderBy(t => t.Kind).ThenBy(t => t.Key, StringComparer.Ordinal))
        {
            // The stored row, if any, decides the current settings. Without one, registration
            // defaults apply, including a numbering registration's default scope.
            var current = Settings(type, stored.GetValueOrDefault(type.Key));
            // The defaults are computed as if nothing were stored, so a saved row cannot change
            // what Reset would restore.
            var defaults = Settings(type, null);
            list.Add(new DocumentTypeDto(type.Key, type.TitleKey, type.Kind, current.Symbol, current.Format,
                current.Period, type.Symbol, defaults.Format, type.Period,
                await NextNumberAsync(type, current, today, cancellationToken))
            {
                Scope = current.Scope,
                DefaultScope = defaults.Scope,
                Scopes = _numberings.TryGetValue(type.Key, out var numbering) ? numbering.Allowed : [NumberingScope.None],
                PerRegister = type.Scoped,
                Options = _options
                    .Where(o => o.DocumentTypes.Contains(type.Key) || IsFixed(type.Key, o.Key))
                    .Select(o => IsFixed(type.Key, o.Key)
                        // A fixed option is always on and cannot be changed.
                        ? new DocumentTypeOptionDto(o.Key, o.LabelKey, true, true) { Fixed = true }
                        : new DocumentTypeOptionDto(o.Key, o.LabelKey,
                            options.FirstOrDefault(v => v.TypeKey == type.Key && v.OptionKey == o.Key)?.Value
                            ?? o.Default, o.Default))
                    .ToList(),
                // "Can be disabled" is what the type declares.
                CanDisable = type.CanDisable,
                Enabled = !disabled.Contains(type.Follows ?? type.Key),
                // Only the key of a type the app has; any other is dropped.
                Follows = type.Follows is { } follows && _types.ContainsKey(follows) ? follows : null,
            });
        }
        return list;
    }

    // ---- Writing ----------------------------------------------------------------

    // What the user asked: the format they typed, how the number grows, over
    // how long. The editor asks this before saving, so the sample matches what
    // saving would leave behind.
    public async Task<DocumentNumberPreview> PreviewAsync(string key, SaveDocumentTypeRequest request,
        CancellationToken cancellationToken)
    {
        var (type, settings, error) = await RequestedAsync(key, request, cancellationToken);
        // Invalid settings come back as a preview error instead of an exception; an unknown key
        // still throws NotFoundException from ResolveAsync.
        return error is not null
            ? new DocumentNumberPreview(false, error, null)
            : new DocumentNumberPreview(true, null,
                await NextNumberAsync(type, settings, calendar.Today, cancellationToken));
    }

    private async Task<(DocumentTypeRegistration Type, Numbering Settings, string? Error)> RequestedAsync(
        string key, SaveDocumentTypeRequest request, CancellationToken cancellationToken)
    {
        var (type, current) = await ResolveAsync(key, cancellationToken);
        // Symbol and format are trimmed; a request naming no scope keeps the
        // one currently in use.
        var settings = new Numbering((request.Symbol ?? "").Trim(), (request.Format ?? "").Trim(), request.Period,
            request.Scope ?? current.Scope);

        // A scope other than None has to be one the type's numbering
        // registration allows.
        if (settings.Scope != NumberingScope.None
            && (!_numberings.TryGetValue(type.Key, out var numbering)
                || !numbering.Allowed.Contains(settings.Scope)))
        {
            return (type, settings, "document_scope_not_allowed");
        }

        // Whether the type runs per scope is passed in, so the format rules can depend on it.
        var error = DocumentNumberFormat.Validate(settings.Symbol, settings.Format, settings.Period,
            IsScoped(type, settings));
        // The scope is not rendered here, where no document is being issued, so
        // the widest of its codes is assumed: the number stays valid for every
        // scope it could be used with.
        if (error is null && settings.Scope != NumberingScope.None)
        {
            // With no codes at all, an empty scope is rendered.
            var scope = (await CodesAsync(settings.Scope, cancellationToken))
                .Select(c => c.Scope).MaxBy(c => c.Length) ?? "";
            // A sample with counter 1 and today's date is measured against the limit of 32
            // characters.
            if (DocumentNumberFormat.Format(settings.Format, settings.Symbol,
                    calendar.Today, 1, scope).Length > 32)
            {
                error = "document_number_too_long";
            }
        }

        return (type, settings, error);
    }

    public async Task SaveAsync(string key, SaveDocumentTypeRequest request, CancellationToken cancellationToken)
    {
        var (type, settings, error) = await RequestedAsync(key, request, cancellationToken);
        if (error is not null)
        {
            throw new DomainException(error);
        }
        // Only the stored settings change; the counters are left as they are.
        await StoreAsync(type, settings, cancellationToken);
    }

    private async Task StoreAsync(DocumentTypeRegistration type, Numbering settings,
        CancellationToken cancellationToken)
    {
        var stored = await db.DocumentTypes.FindAsync([type.Key], cancellationToken);
        if (stored is null)
        {
            stored = new DocumentTypeEntry { Key = type.Key };
            db.DocumentTypes.Add(stored);
        }

        // The whole stored row is overwritten, so a field left empty in the request is stored
        // empty.
        stored.Symbol = settings.Symbol;
        stored.Format = settings.Format;
        stored.Period = settings.Period;
        stored.Scope = settings.Scope;
        stored.UpdatedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task SaveOptionsAsync(string key, SaveDocumentTypeOptionsRequest request,
        CancellationToken cancellationToken)
    {
        var type = Type(key);
        var now = clock.GetUtcNow();
        // A request with no options still ends in SaveChangesAsync, which writes nothing new.
        foreach (var (optionKey, value) in request.Options ?? new Dictionary<string, bool>())
        {
            // An option that is unknown, not listed for this type, or fixed throws before
            // SaveChangesAsync, so nothing from this request is saved.
            var option = _options.FirstOrDefault(o => o.Key == optionKey
                                                     && o.DocumentTypes.Contains(type.Key) && !IsFixed(type.Key, o.Key))
                ?? throw new DomainException("document_option_unknown", optionKey);
            // The key values follow the entity's composite key order: type key, then option key.
            var stored = await db.DocumentTypeOptions.FindAsync([type.Key, option.Key], cancellationToken);
            if (stored is null)
            {
                db.DocumentTypeOptions.Add(new DocumentTypeOptionEntry
                {
                    TypeKey = type.Key,
                    OptionKey = option.Key,
                    Value = value,
                    UpdatedAt = now,
                });
            }
            else
            {
                stored.Value = value;
                stored.UpdatedAt = now;
            }
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> IsOnAsync(string documentType, string option, CancellationToken cancellationToken = default)
    {
        // An option key with no registration throws even if a fixed registration names it, because
        // this check runs before IsFixed.
        var registration = _options.FirstOrDefault(o => o.Key == option)
            ?? throw new NotFoundException("DocumentTypeOption", option);
        if (IsFixed(documentType, option))
        {
            return true;
        }

        var stored = await db.DocumentTypeOptions.AsNoTracking()
            .Where(o => o.TypeKey == documentType && o.OptionKey == option)
            .Select(o => (bool?)o.Value).FirstOrDefaultAsync(cancellationToken);
        // && binds tighter than ??, so a stored value always wins, even for a type the option is
        // no longer registered for. Without one, the default applies only to types the option
        // lists.
        return stored ?? registration.DocumentTypes.Contains(documentType) && registration.Default;
    }

    public async Task<IReadOnlyList<NumberingScopeChangeDto>> PreviewScopeAsync(ApplyNumberingScopeRequest request,
        CancellationToken cancellationToken)
        => (await ScopeChangesAsync(request, cancellationToken)).Select(c => c.Change).ToList();

    public async Task<IReadOnlyList<NumberingScopeChangeDto>> ApplyScopeAsync(ApplyNumberingScopeRequest request,
        CancellationToken cancellationToken)
    {
        // Candidates with an error are dropped, and the rest are stored one by one with a save
        // each. A failure partway leaves the earlier ones stored.
        var changes = (await ScopeChangesAsync(request, cancellationToken))
            .Where(c => c.Change.Error is null)
            .ToList();
        foreach (var (type, settings, _) in changes)
        {
            await StoreAsync(type, settings, cancellationToken);
        }
        return changes.Select(c => c.Change).ToList();
    }

    // Every available type of the kind whose numbering allows the scope and
    // does not use it yet, with its next number now and after the change: the
    // default format gains or loses its {SCOPE} part, any other stays as it is.
    private async Task<List<(DocumentTypeRegistration Type, Numbering Settings, NumberingScopeChangeDto Change)>>
        ScopeChangesAsync(ApplyNumberingScopeRequest request, CancellationToken cancellationToken)
    {
        var result = new List<(DocumentTypeRegistration Type, Numbering Settings, NumberingScopeChangeDto Change)>();
        foreach (var candidate in Available.Where(t => t.Kind == request.Kind)
                     .OrderBy(t => t.Key, StringComparer.Ordinal))
        {
            if (!_numberings.TryGetValue(candidate.Key, out var numbering)
                || !numbering.Allowed.Contains(request.Scope))
            {
                continue;
            }

            var (_, current) = await ResolveAsync(candidate.Key, cancellationToken);
            if (current.Scope == request.Scope)
            {
                continue;
            }

            // Only the exact default formats are rewritten. For example, "{SYMBOL}/{YYYY}/{N:6}"
            // becomes "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}" when a scope is set, and back again for
            // None. A customised format is kept and must pass validation as it is.
            var format = request.Scope == NumberingScope.None
                ? current.Format == "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}" ? "{SYMBOL}/{YYYY}/{N:6}" : current.Format
                : current.Format == "{SYMBOL}/{YYYY}/{N:6}" ? "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}" : current.Format;
            // Validation is the same as for a save, so a candidate whose format cannot carry the
            // scope gets an error instead of a change.
            var (type, settings, error) = await RequestedAsync(candidate.Key, new SaveDocumentTypeRequest
            {
                Symbol = current.Symbol,
                Format = format,
                Period = current.Period,
                Scope = request.Scope,
            }, cancellationToken);
            // The current number is always shown. The number after the change appears only when
            // the change validated.
            result.Add((type, settings, new NumberingScopeChangeDto(type.Key, type.TitleKey,
                await NextNumberAsync(type, current, calendar.Today, cancellationToken),
                error is null ? await NextNumberAsync(type, settings, calendar.Today, cancellationToken) : null,
                error)));
        }
        return result;
    }

    // The types that have a numbering registration of their own.
    internal IReadOnlyCollection<string> NumberedApart => _numberings.Keys;

    // ---- Counters ----------------------------------------------------------------

    public async Task<IReadOnlyList<DocumentCounterDto>> GetCountersAsync(string key, CancellationToken cancellationToken)
    {
        var (type, settings) = await ResolveAsync(key, cancellationToken);
        var result = new List<DocumentCounterDto>();
        // One run of the count per scope; a type with none has a single one
        // with no scope, and every run is read from the same counter a number
        // would be issued from.
        foreach (var scope in await ScopesAsync(type, settings, cancellationToken))
        {
            // Value is what the next number follows, and Issued is the highest number actually
            // issued. The two can differ, and GetCountersAsync reports both.
            var (value, issued) = await CounterAsync(type, settings, calendar.Today, scope?.Scope, cancellationToken);
            result.Add(new DocumentCounterDto(scope?.Scope, scope?.Name,
                DocumentNumberFormat.PeriodKey(settings.Period, calendar.Today), value + 1, issued + 1,
                issued == 0 ? null
                    : DocumentNumberFormat.Format(settings.Format, settings.Symbol, calendar.Today, issued,
                        scope?.Scope)));
        }
        return result;
    }

    // Sets the number the current run issues next. A number at or below the
    // highest one issued is refused; passing numbers over is refused unless
    // `AllowGap` is set. Returns the next number as it was and as it is now.
    public async Task<(string Current, string Next)> SetNextAsync(string key, SaveDocumentCounterRequest request,
        CancellationToken cancellationToken)
    {
        var (type, settings) = await ResolveAsync(key, cancellationToken);
        var today = calendar.Today;
        // The period shown in the editor is the current one: a period naming
        // any other is one the counter is no longer kept under, so it is
        // refused rather than writing to a counter nothing reads.
        if (request.Period != DocumentNumberFormat.PeriodKey(settings.Period, today))
        {
            throw new DomainException("document_counter_period");
        }
        var scoped = IsScoped(type, settings);
        // An unscoped type has the single null scope, and request.Scope is ignored for it. A
        // scoped type must name one of its scopes, so a null request.Scope fails below.
        var scope = (await ScopesAsync(type, settings, cancellationToken))
            .FirstOrDefault(s => s?.Scope == (scoped ? request.Scope : null));
        if (scoped && scope is null)
        {
            throw new DomainException("document_counter_scope", request.Scope ?? "");
        }

        // The counter runs from 1 to 999 999 999.
        if (request.Next is < 1 or > 999_999_999)
        {
            throw new DomainException("document_counter_range", 999_999_999);
        }

        var (value, issued) = await CounterAsync(type, settings, today, scope?.Scope, cancellationToken);
        // A number at or below the highest one issued would be issued twice.
        if (request.Next <= issued)
        {
            throw new DomainException("document_counter_used",
                DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, issued, scope?.Scope));
        }

        // Skipping numbers is carried out only when asked; the error names the
        // first and the last number skipped.
        if (request.Next > value + 1 && !request.AllowGap)
        {
            throw new DomainException("document_counter_gap",
                DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, value + 1, scope?.Scope),
                DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, request.Next - 1, scope?.Scope));
        }

        var counter = CounterKey(type, settings, today, scope?.Scope);
        // The stored value is the last number handed out, one below the next. For example, Next 15
        // stores 14.
        var value2 = request.Next - 1;
        // Upserted, and only where nothing above the new value has been issued:
        // between the editor's read and this write a document may have been
        // issued.
        var written = await db.Database.ExecuteSqlAsync(
            $"""
            INSERT INTO core.number_sequences ("Key", "Value", "Issued") VALUES ({counter}, {value2}, {issued})
            ON CONFLICT ("Key") DO UPDATE SET "Value" = EXCLUDED."Value" WHERE core.number_sequences."Issued" <= EXCLUDED."Value"
            """,
            cancellationToken);
        // No row written means the conflict row's Issued had already passed the new value when the
        // write ran.
        if (written == 0)
        {
            throw new DomainException("document_counter_used",
                DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, issued, scope?.Scope));
        }
        return (DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, value + 1, scope?.Scope),
            DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, request.Next, scope?.Scope));
    }

    // The scopes a type's counters run apart in: none, the type's own
    // register, or the codes of the area it is numbered by.
    private async Task<IReadOnlyList<DocumentScope?>> ScopesAsync(DocumentTypeRegistration type, Numbering settings,
        CancellationToken cancellationToken)
    {
        if (!IsScoped(type, settings))
        {
            // A single run with no scope, read from the unscoped counter.
            return [null];
        }

        // A type that keeps its own register: the scopes its providers give it.
        if (type.Scoped)
        {
            var own = new List<DocumentScope>();
            foreach (var provider in scopes ?? [])
            {
                own.AddRange(await provider.GetAsync(type.Key, cancellationToken));
            }
            return own;
        }

        // A type numbered by area runs once per code of that area.
        return await CodesAsync(settings.Scope, cancellationToken);
    }

    // Whether a document issued under this type and these settings is running
    // per scope: its own register (declared by the type) or numbering by area
    // (one area per scope).
    internal static bool IsScoped(DocumentTypeRegistration type, Numbering settings)
        => type.Scoped || settings.Scope != NumberingScope.None;

    // The two keys a counter can have issued under: the one it is stored
    // under now, and the one a counter written before a period and a scope
    // got their own key was stored under.
    private async Task<(long Value, long Issued)> CounterAsync(DocumentTypeRegistration type, Numbering settings,
        DateOnly date, string? scope, CancellationToken cancellationToken)
    {
        var key = CounterKey(type, settings, date, scope);
        var previous = LegacyCounterKey(type, settings, date);
        // Both keys are read in one query. A row under the current key always wins over the legacy
        // one.
        var stored = await db.NumberSequences.AsNoTracking()
            .Where(s => s.Key == key || s.Key == previous)
            .ToDictionaryAsync(s => s.Key, cancellationToken);
        if (stored.TryGetValue(key, out var sequence))
        {
            return (sequence.Value, sequence.Issued);
        }
        // A counter written under the legacy key by an older build: every
        // number up to its value counts as issued.
        if (previous is not null && stored.TryGetValue(previous, out var old))
        {
            return (old.Value, old.Value);
        }
        return (0, 0);
    }

    // Whether a fixed-option registration pins this option on for the type.
    private bool IsFixed(string documentType, string option)
        => fixedOptions?.Any(f => f.Key == option && f.DocumentTypes.Contains(documentType)) ?? false;

    // The registered types, less those of plugins that are not available.
    private IEnumerable<DocumentTypeRegistration> Available
        => availability?.Filter(_types.Values) ?? _types.Values;

    public async Task<IReadOnlySet<string>> DisabledAsync(CancellationToken cancellationToken = default)
    {
        var keys = await db.DisabledDocumentTypes.AsNoTracking().Select(t => t.Key).ToListAsync(cancellationToken);
        // Only keys of available types that can be disabled count: a stored
        // key of any other type is left out of the set.
        return Available.Where(t => t.CanDisable && keys.Contains(t.Key)).Select(t => t.Key)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// An unknown key counts as enabled, as does a type that cannot be disabled. A type that
    /// follows another is enabled exactly when the followed type is. The lookup uses
    /// every registered type, not only the available ones.
    /// </summary>
    public async Task<bool> IsEnabledAsync(string documentType, CancellationToken cancellationToken = default)
        => !_types.TryGetValue(documentType, out var type)
           || !_types.TryGetValue(type.Follows ?? type.Key, out var decisive)
           || !decisive.CanDisable
           || !await db.DisabledDocumentTypes.AsNoTracking().AnyAsync(t => t.Key == decisive.Key, cancellationToken);

    public async Task EnsureEnabledAsync(string documentType, CancellationToken cancellationToken = default)
    {
        // Because unknown keys count as enabled, Type below only ever sees a registered key.
        if (!await IsEnabledAsync(documentType, cancellationToken))
        {
            // The spelled symbol, not the stable key, in a message read
            // back to the user.
            var symbol = await SymbolAsync(Type(documentType), cancellationToken);
            throw new DomainException("document_type_disabled", symbol);
        }
    }

    public async Task SetEnabledAsync(string key, bool enabled, CancellationToken cancellationToken)
    {
        var type = Type(key);
        if (!type.CanDisable)
        {
            var symbol = await SymbolAsync(type, cancellationToken);
            throw new DomainException("document_type_required", symbol);
        }

        // Enabling an enabled type or disabling a disabled one saves with nothing changed. Usage
        // blockers are checked only when a type is newly disabled.
        var disabled = await db.DisabledDocumentTypes.FindAsync([type.Key], cancellationToken);
        if (enabled)
        {
            if (disabled is not null)
            {
                db.DisabledDocumentTypes.Remove(disabled);
            }
        }
        else if (disabled is null)
        {
            // Refused while anything still uses the type; the error names it
            // by its symbol and lists what blocks it.
            var blockers = new List<string>();
            // When availability is given, blockers from unavailable plugins are not asked.
            foreach (var usage in availability?.Filter(usages ?? []) ?? usages ?? [])
            {
                blockers.AddRange(await usage.BlockersAsync(type.Key, cancellationToken));
            }
            if (blockers.Count > 0)
            {
                var symbol = await SymbolAsync(type, cancellationToken);
                throw new DomainException("document_type_in_use", symbol, string.Join("; ", blockers));
            }

            db.DisabledDocumentTypes.Add(new DisabledDocumentTypeEntry
            {
                Key = type.Key,
                DisabledAt = clock.GetUtcNow(),
            });
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The stored symbol wins; the registration's symbol is used only when no row exists.
    /// </summary>
    private async Task<string> SymbolAsync(DocumentTypeRegistration type, CancellationToken cancellationToken)
        => await db.DocumentTypes.AsNoTracking().Where(t => t.Key == type.Key).Select(t => t.Symbol)
               .FirstOrDefaultAsync(cancellationToken)
           ?? type.Symbol;

    /// <summary>
    /// Deleting the stored row makes the settings fall back to the registration defaults. Counters
    /// are left untouched. The delete runs at once, outside SaveChangesAsync.
    /// </summary>
    public Task ResetAsync(string key, CancellationToken cancellationToken)
        => db.DocumentTypes.Where(t => t.Key == Type(key).Key).ExecuteDeleteAsync(cancellationToken);

    internal async Task<(DocumentTypeRegistration Type, Numbering Settings)> ResolveAsync(string key,
        CancellationToken cancellationToken)
    {
        var type = Type(key);
        var stored = await db.DocumentTypes.AsNoTracking().FirstOrDefaultAsync(t => t.Key == type.Key, cancellationToken);
        return (type, Settings(type, stored));
    }

    // The counter a number belongs to: the document type, the scope and the
    // period, so each area climbs apart and a new period starts from 1 again.
    internal static string CounterKey(DocumentTypeRegistration type, Numbering settings, DateOnly date,
        string? scope = null)
        => scope is not null
            ? $"{type.Key}/{scope}/{DocumentNumberFormat.PeriodKey(settings.Period, date)}"
            : type.Key + "/" + DocumentNumberFormat.PeriodKey(settings.Period, date);

    // The key a counter was stored under before the period and the scope became
    // parts of it: the document symbol and the year, so a number issued under
    // it is never issued again under the new key.
    internal static string? LegacyCounterKey(DocumentTypeRegistration type, Numbering settings, DateOnly date)
        => settings.Period == NumberingPeriod.None && !IsScoped(type, settings) ? $"{type.Symbol}/{date.Year}" : null;

    private Numbering Settings(DocumentTypeRegistration type, DocumentTypeEntry? stored)
    {
        if (stored is not null)
        {
            // A stored row without a scope reads as None.
            return new Numbering(stored.Symbol, stored.Format, stored.Period, stored.Scope ?? NumberingScope.None);
        }

        // With nothing stored, a type that keeps the plain default format and
        // has a numbering registration takes that registration's default
        // scope, and the format gains its {SCOPE} part when that scope is not
        // None.
        var scope = !type.Scoped && type.Format == "{SYMBOL}/{YYYY}/{N:6}"
                    && _numberings.TryGetValue(type.Key, out var numbering)
            ? numbering.Default
            : NumberingScope.None;
        return new Numbering(type.Symbol, scope == NumberingScope.None
            ? type.Format : "{SYMBOL}/{SCOPE}/{YYYY}/{N:6}", type.Period, scope);
    }

    // ---- Internals ---------------------------------------------------------------

    private async Task<IReadOnlyList<DocumentScope>> CodesAsync(NumberingScope scope, CancellationToken cancellationToken)
    {
        // Codes are read once per instance and scope, and an empty list is cached too. Later
        // changes in the sources are not seen by this instance.
        if (!_codes.TryGetValue(scope, out var codes))
        {
            // Cached per scope: the codes every available source of that
            // scope provides.
            var result = new List<DocumentScope>();
            foreach (var source in (availability?.Filter(scopeSources ?? []) ?? scopeSources ?? []).Where(s => s.Scope == scope))
            {
                result.AddRange(await source.GetAsync(cancellationToken));
            }
            _codes[scope] = codes = result;
        }
        return codes;
    }

    // The number the next document of this type would get.
    private async Task<string> NextNumberAsync(DocumentTypeRegistration type, Numbering settings,
        DateOnly today, CancellationToken cancellationToken)
    {
        if (!IsScoped(type, settings))
        {
            var (value, _) = await CounterAsync(type, settings, today, null, cancellationToken);
            // An unscoped type reads its real counter, so the shown number is the one a document
            // would get now.
            return DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, value + 1);
        }

        // With a single code the next number of that run is shown; otherwise a
        // sample with `*` in place of the scope.
        var codes = type.Scoped ? [] : await CodesAsync(settings.Scope, cancellationToken);
        // With exactly one code, the run's real counter is used and the real code is shown.
        if (codes.Count == 1)
        {
            var (value, _) = await CounterAsync(type, settings, today, codes[0].Scope, cancellationToken);
            return DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, value + 1, codes[0].Scope);
        }

        // The sample uses 1 as its number, because no single counter stands behind it.
        return DocumentNumberFormat.Format(settings.Format, settings.Symbol, today, 1, "*");
    }

    // Numbering registrations by type key; the first for a key wins.
    private readonly Dictionary<string, DocumentTypeNumberingRegistration> _numberings =
        (numberings ?? []).DistinctBy(n => n.Key, StringComparer.Ordinal).ToDictionary(n => n.Key, StringComparer.Ordinal);

    private readonly Dictionary<NumberingScope, IReadOnlyList<DocumentScope>> _codes = [];
    private DocumentTypeRegistration Type(string key)
        => _types.TryGetValue(key, out var type) ? type : throw new NotFoundException("DocumentType", key);

    /// <summary>
    /// The first registration per option key wins, matching the type and numbering dictionaries.
    /// </summary>
    private readonly List<DocumentTypeOptionRegistration> _options = optionRegistrations
        .DistinctBy(o => o.Key, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// The first registration per type key wins; later duplicates are ignored.
    /// </summary>
    private readonly Dictionary<string, DocumentTypeRegistration> _types = registrations
        .DistinctBy(t => t.Key, StringComparer.Ordinal).ToDictionary(t => t.Key, StringComparer.Ordinal);

    // A type's numbering: its symbol, number format, period and scope.
    internal sealed record Numbering(string Symbol, string Format, NumberingPeriod Period,
        NumberingScope Scope = NumberingScope.None);
}
