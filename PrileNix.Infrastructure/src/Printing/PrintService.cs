/*
 * Manages printable document types, their per-type settings, engines and versioned templates, and
 * renders a document to PDF. Definitions, engines, rules and variant providers come in through the
 * constructor; settings and templates are stored through CoreDbContext. On render, the
 * definition's data provider loads the document, and rules may block or add to it. The settings or
 * a resolved variant then pick the engine, template, language and options, and the chosen engine
 * produces the bytes. Rules and variant providers are used only while PluginAvailability reports
 * their type as available, or always when no availability service is given.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Printing;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Company;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Printing;

/// <summary>Rejestry dokumentów i silników drukowania + szablony z historią wersji.</summary>
public sealed class PrintService
{
    /// <summary>
    /// Engine name used when neither a variant nor the stored settings name one; if no engine has
    /// this name, rendering falls back to the first registered engine.
    /// </summary>
    public const string DefaultEngine = "questpdf";
    /// <summary>
    /// Watermark added to every print while the current database reports IsTest.
    /// </summary>
    public const string TestWatermark = "TEST";
    /// <summary>
    /// Maps a language code to the culture used for formatting; Culture falls back to the "pl"
    /// entry for anything unknown.
    /// </summary>
    private static readonly Dictionary<string, string> Cultures = new()
    {
        ["pl"] = "pl-PL", ["en"] = "en-US", ["uk"] = "uk-UA", ["be"] = "be-BY"
    };

    private readonly Dictionary<string, PrintDefinitionRegistration> _definitions;
    private readonly IPrintEngine[] _engines;
    private readonly IServiceProvider _services;
    private readonly CoreDbContext _db;
    private readonly CompanyService _company;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional; when null, every definition, rule and variant provider counts as available.
    /// </summary>
    private readonly PluginAvailability? _availability;
    private readonly ICurrentDatabase? _database;
    private readonly IPrintRule[] _rules;
    private readonly IPrintVariants[] _variants;

    public PrintService(IServiceProvider services, IEnumerable<PrintDefinitionRegistration> definitions,
        IEnumerable<IPrintEngine> engines, CoreDbContext db, CompanyService company, TimeProvider clock,
        PluginAvailability? availability = null, ICurrentDatabase? database = null,
        IEnumerable<IPrintRule>? rules = null, IEnumerable<IPrintVariants>? variants = null)
    {
        _services = services;
        _db = db;
        _company = company;
        _clock = clock;
        _availability = availability;
        _database = database;
        // Null sequences become empty arrays, so later loops and FirstOrDefault calls need no null
        // checks.
        _variants = variants?.ToArray() ?? [];
        _rules = rules?.ToArray() ?? [];
        // For a repeated key only the first registration is kept; lookups through Definition
        // ignore letter case.
        _definitions = definitions.DistinctBy(d => d.Key).ToDictionary(d => d.Key, d => d, StringComparer.OrdinalIgnoreCase);
        _engines = engines.ToArray();
    }

    /// <summary>Pierwszy dostawca wariantów z włączonych wtyczek.</summary>
    private IPrintVariants? Variants()
        => _variants.FirstOrDefault(v => _availability?.IsTypeAvailable(v.GetType()) ?? true);

    /// <summary>Warianty wzoru do wyboru przy wydruku.</summary>
    public async Task<IReadOnlyList<PrintVariantOptionDto>> VariantsAsync(string key, CancellationToken cancellationToken)
    {
        // With no available variant provider the result is empty, and the key is then not checked
        // either; otherwise an unknown key throws NotFoundException from Definition.
        var provider = Variants();
        return provider == null ? [] : (await provider.ListAsync(Definition(key).Key, cancellationToken))
            .Select(v => new PrintVariantOptionDto(v.Id, v.Name, v.Language, v.IsDefault)).ToList();
    }

    /// <summary>Pierwsza blokada wydruku zgłoszona przez dostępne reguły.</summary>
    public async Task<PrintBlock?> CheckAsync(string key, Guid id, CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        // Rules run in registration order and the first block found is returned, so later rules
        // are not asked.
        foreach (var rule in Rules())
            if (await rule.BlockAsync(definition.Key, id, cancellationToken) is { } block)
                return block;
        return null;
    }

    /// <summary>
    /// Availability is checked on each call, so enabling or disabling a plugin changes the rule set
    /// without rebuilding the service.
    /// </summary>
    private IEnumerable<IPrintRule> Rules() => _rules.Where(r => _availability?.IsTypeAvailable(r.GetType()) ?? true);

    /// <summary>Nazwy silników zebranych z DI, posortowane.</summary>
    public IReadOnlyList<string> EngineNames => _engines.Select(e => e.Name).Order().ToList();

    /// <summary>Przykładowy szablon silnika.</summary>
    public string? SampleTemplate(string engine) => _engines.FirstOrDefault(e => e.Name == engine)?.SampleTemplate;

    /// <summary>
    /// Lists only definitions the caller holds the permission for (or that need none) and that are
    /// available, sorted by key. Each carries its effective settings and every engine name.
    /// </summary>
    public async Task<IReadOnlyList<PrintDefinitionDto>> GetDefinitionsAsync(IReadOnlySet<string> permissions,
        CancellationToken cancellationToken)
    {
        // Keyed by the stored DefinitionKey, which SaveSettingsAsync always writes in the
        // definition's own spelling, so the lookup by d.Key matches.
        var stored = await _db.PrintSettings.AsNoTracking().ToDictionaryAsync(s => s.DefinitionKey, cancellationToken);
        return _definitions.Values
            .Where(d => (d.Permission == null || permissions.Contains(d.Permission)) && (_availability?.IsAvailable(d) ?? true))
            .OrderBy(d => d.Key)
            .Select(d => new PrintDefinitionDto(d.Key, d.TitleKey,
                d.Columns.Select(c => new PrintColumnDto(c.Key, c.LabelKey)).ToList(),
                Settings(d, stored.GetValueOrDefault(d.Key)), EngineNames))
            .ToList();
    }

    public async Task SaveSettingsAsync(string key, PrintSettingsDto request, CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        // An empty engine name is allowed and means the engine is chosen later by fallback; a
        // non-empty name must match a registered engine exactly.
        if (!string.IsNullOrEmpty(request.Engine) && _engines.All(e => e.Name != request.Engine))
            throw new DomainException("print_engine_missing", request.Engine);
        // Normalises the request before storing it. Font size is clamped, e.g. 20 becomes 14 and 3
        // becomes 6. A blank footer becomes null, and other footers are trimmed and cut to 500
        // characters. Hidden columns keep only keys the definition declares, without duplicates.
        var settings = new PrintSettingsDto
        {
            Engine = string.IsNullOrEmpty(request.Engine) ? null : request.Engine,
            ShowLogo = request.ShowLogo,
            FontSize = Math.Clamp(request.FontSize, 6f, 14f),
            FooterNote = string.IsNullOrWhiteSpace(request.FooterNote) ? null : request.FooterNote.Trim()[..Math.Min(500, request.FooterNote.Trim().Length)],
            HiddenColumns = (request.HiddenColumns ?? [])
                .Where(c => definition.Columns.Any(x => x.Key == c))
                .Distinct()
                .ToList()
        };
        // FindAsync by key returns an already tracked entity if there is one, otherwise it queries
        // the database.
        var entry = await _db.PrintSettings.FindAsync([definition.Key], cancellationToken);
        if (entry == null)
        {
            entry = new PrintSettingsEntry { DefinitionKey = definition.Key };
            _db.PrintSettings.Add(entry);
        }
        entry.Engine = settings.Engine;
        // The whole normalised DTO is kept as JSON and read back by Settings; the engine is also
        // copied into its own column.
        entry.Options = JsonSerializer.Serialize(settings, ApiJson.Options);
        entry.UpdatedAt = _clock.GetUtcNow();
    }

    /// <summary>Wydruk systemowy: bez sprawdzania uprawnień.</summary>
    /// <param name="variantId">Jawnie wybrany wariant wzoru; bez niego wariant rozpoznawany jest na podstawie nabywcy.</param>
    public Task<RenderedPrint> RenderForSystemAsync(string key, Guid id, string language, CancellationToken cancellationToken, Guid? variantId = null)
        => RenderCoreAsync(key, id, language, permissions: null, variantId, cancellationToken);

    /// <summary>
    /// Unlike RenderForSystemAsync, this checks the caller's permissions, and without an id it
    /// prints the provider's latest document.
    /// </summary>
    public Task<RenderedPrint> RenderAsync(string key, Guid? id, string? language, IReadOnlySet<string> permissions,
        CancellationToken cancellationToken, Guid? variantId = null)
        => RenderCoreAsync(key, id, language, permissions, variantId, cancellationToken);

    /// <summary>
    /// Order matters: permission check, target lookup, block check, then settings and variant,
    /// engine choice, data loading under the culture, option adjustments from the document, and
    /// finally rendering.
    /// </summary>
    private async Task<RenderedPrint> RenderCoreAsync(string key, Guid? id, string? language,
        IReadOnlySet<string>? permissions, Guid? variantId, CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        if (permissions != null && definition.Permission != null && !permissions.Contains(definition.Permission))
            throw new ForbiddenException();
        var provider = (IPrintDataProvider)_services.GetService(definition.ProviderType)!;
        // Without an id, the provider's latest document is printed; if there is none, the call
        // fails with print_nothing_to_preview.
        var targetId = id ?? await provider.FindLatestAsync(cancellationToken)
            ?? throw new DomainException("print_nothing_to_preview");
        // Blokady wydruku sprawdzane są dla jawnie wskazanego dokumentu.
        if (id != null && await CheckAsync(definition.Key, targetId, cancellationToken) is { } printBlock)
            throw new PrintBlockedException(printBlock);
        var stored = await _db.PrintSettings.AsNoTracking().FirstOrDefaultAsync(s => s.DefinitionKey == definition.Key, cancellationToken);
        var settings = Settings(definition, stored);
        // Wariant wzoru (wybór klienta lub rozpoznanie z nabywcy) może wymusić silnik, szablon i język.
        PrintVariantChoice? variant = null;
        var variants = Variants();
        if (variants != null)
        {
            // The customer is fetched only when a variant provider exists, since it is only used
            // to resolve a variant.
            var customer = await provider.CustomerOfAsync(targetId, cancellationToken);
            variant = await variants.ResolveAsync(new PrintVariantQuery(definition.Key, variantId, customer, language),
                cancellationToken);
        }
        // A variant's engine is binding: if it is not registered, the call throws instead of
        // falling back. A settings or default engine that is missing falls back to the first
        // registered engine, e.g. stored "x" with no such engine uses _engines[0].
        var engineName = variant?.Engine ?? settings.Engine ?? DefaultEngine;
        var engine = _engines.FirstOrDefault(e => e.Name == engineName)
                     ?? (variant?.Engine == null ? _engines.FirstOrDefault() : null)
                     ?? throw new DomainException("print_engine_missing", engineName);
        // Without an ICurrentDatabase there is no test watermark.
        var watermark = _database?.IsTest == true ? TestWatermark : null;
        // An explicitly requested language wins over the variant's language; both missing gives
        // the "pl" culture.
        var culture = Culture(language ?? variant?.Language);
        var company = await _company.GetInfoAsync(cancellationToken);
        // Brak wariantu = opcje z ustawień dokumentu.
        var printOptions = variant == null
            ? new PrintOptions(settings.ShowLogo, settings.FontSize, settings.FooterNote, settings.HiddenColumns, watermark)
            : variant.Options with { Watermark = watermark };
        // A variant's options are used as they are, apart from the watermark, which always follows
        // the database state.
        var context = new PrintContext(culture, company, printOptions);
        PrintDocument? document = null;
        // The provider and the rules build the document under the print culture, so their
        // formatted values match the printed language.
        using (context.UseCulture())
        {
            document = await provider.GetAsync(targetId, context, cancellationToken);
            // Rules may change the document in place before it is rendered.
            foreach (var rule in Rules())
                await rule.AugmentAsync(definition.Key, targetId, document, context, cancellationToken);
        }
        // Znak wodny dokumentu poprzedza znak wodny z ustawień.
        if (document.Watermark is { } source)
            context = context with { Options = context.Options with { Watermark = context.Options.Watermark is { } own ? $"{source} {own}" : source } };
        // Dokument innego wystawcy: bez danych firmy, logo i stopki.
        if (document.OtherIssuer)
            context = context with
            {
                Company = new CompanyInfo("", CompanyAddress.Empty, null, null, null, null),
                Options = context.Options with { ShowLogo = false, FooterNote = null }
            };
        PrintTemplate? template = null;
        // Engines that do not use templates get a null template; an engine with no active template
        // for this definition also gets null.
        if (engine.UsesTemplates)
            // Szablon wariantu, a bez niego aktywny szablon silnika.
            template = variant?.Template ?? await ActiveTemplateAsync(definition.Key, engine.Name, cancellationToken);
        // The context may have been replaced after the document adjustments, so the culture is
        // entered again from the current instance.
        using (context.UseCulture())
        {
            var bytes = await engine.RenderAsync(document, context, template, PrintFormat.Pdf, cancellationToken);
            // The output is always PDF, named from the document's title and number.
            return new RenderedPrint(bytes, FileName(document), "application/pdf");
        }
    }

    // === Szablony ===

    public async Task<IReadOnlyList<PrintTemplateDto>> GetTemplatesAsync(string key, CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        // Grouped by engine, with the newest version first within each engine.
        return await _db.PrintTemplates.AsNoTracking()
            .Where(t => t.DefinitionKey == definition.Key)
            .OrderBy(t => t.Engine).ThenByDescending(t => t.Version)
            .Select(t => new PrintTemplateDto(t.Id, t.Engine, t.Name, t.Version, t.IsActive, t.CreatedAt))
            .ToListAsync(cancellationToken);
    }

    /// <summary>Dodaje wersję szablonu (aktywuje ją, poprzednia wersja tego silnika zostaje w historii).</summary>
    public async Task<Guid> AddTemplateVersionAsync(string key, SavePrintTemplateRequest request, Guid userId,
        CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        var engine = Guard.NotEmpty(request.Engine, nameof(request.Engine));
        // All versions for this definition and engine, used both to deactivate them and to compute
        // the next number.
        var previous = await _db.PrintTemplates
            .Where(t => t.DefinitionKey == definition.Key && t.Engine == engine)
            .ToListAsync(cancellationToken);
        foreach (var item in previous)
            item.IsActive = false;
        // Versions continue from the highest existing one, e.g. versions 1, 2 and 3 give 4; the
        // first template for an engine gets 1. Only the new entry is left active.
        var entry = new PrintTemplateEntry
        {
            DefinitionKey = definition.Key,
            Engine = engine,
            Name = Guard.NotEmpty(request.Name, nameof(request.Name)),
            Content = request.Content ?? "",
            Version = previous.Count == 0 ? 1 : previous.Max(t => t.Version) + 1,
            IsActive = true,
            CreatedAt = _clock.GetUtcNow(),
            CreatedBy = userId
        };
        _db.PrintTemplates.Add(entry);
        // The deactivations and the insert are written in one SaveChangesAsync call.
        await _db.SaveChangesAsync(cancellationToken);
        return entry.Id;
    }

    public async Task ActivateTemplateAsync(string key, Guid templateId, CancellationToken cancellationToken)
    {
        var definition = Definition(key);
        // The template must belong to this definition; an id from another definition gives
        // NotFoundException.
        var target = await _db.PrintTemplates.FirstOrDefaultAsync(t => t.Id == templateId
                                                                       && t.DefinitionKey == definition.Key, cancellationToken)
                     ?? throw new NotFoundException("PrintTemplate", templateId);
        var all = await _db.PrintTemplates.Where(t =>
            t.DefinitionKey == definition.Key && t.Engine == target.Engine).ToListAsync(cancellationToken);
        // Exactly one template of the target's engine stays active; templates of other engines
        // keep their state.
        foreach (var item in all)
            item.IsActive = item.Id == target.Id;
    }

    /// <summary>
    /// Returns the single active template for the definition and engine, or null if none is active.
    /// </summary>
    private async Task<PrintTemplate?> ActiveTemplateAsync(string key, string engine, CancellationToken cancellationToken)
        => await _db.PrintTemplates.AsNoTracking()
            .Where(t => t.DefinitionKey == key && t.Engine == engine && t.IsActive)
            .Select(t => new PrintTemplate(t.Id, t.DefinitionKey, t.Engine, t.Name, t.Content, t.Version))
            .FirstOrDefaultAsync(cancellationToken);

    // === Pomocnicze ===

    private PrintDefinitionRegistration Definition(string key)
        => _definitions.TryGetValue(key, out var definition) ? definition : throw new NotFoundException("PrintDefinition", key);

    /// <summary>
    /// An unsupported or null language is replaced by "pl" before the map lookup, e.g. "uk" gives
    /// uk-UA and an unknown code gives pl-PL.
    /// </summary>
    internal static CultureInfo Culture(string? language)
        => new(Cultures.GetValueOrDefault(SupportedCultures.All.Contains(language ?? "") ? language! : "pl", Cultures["pl"]));

    /// <summary>Deserializuje ustawienia dokumentu; bez zapisanego rekordu – domyślne z ukrytymi kolumnami definicji.</summary>
    private static PrintSettingsDto Settings(PrintDefinitionRegistration definition, PrintSettingsEntry? entry)
        => (entry == null ? null : JsonSerializer.Deserialize<PrintSettingsDto>(entry.Options, ApiJson.Options))
           ?? new PrintSettingsDto { HiddenColumns = definition.DefaultHiddenColumns.ToList() };

    private static string FileName(PrintDocument document)
    {
        // Title and number are split on invalid file-name characters, '/' and spaces, and the
        // pieces are joined with '_'. For example, "Invoice" and "FV/12/3" give
        // "Invoice_FV_12_3.pdf".
        var name = string.Join("_", (document.Title + " " + document.Number).Split(
            Path.GetInvalidFileNameChars().Append('/').Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries));
        // If nothing usable is left, the name is "document.pdf".
        return (name.Length > 0 ? name : "document") + ".pdf";
    }
}
