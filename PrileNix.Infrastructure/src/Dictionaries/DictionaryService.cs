/*
 * Reads and writes the reference dictionaries (units, VAT rates, payment methods, currencies,
 * countries and EU membership periods) through the shared CoreDbContext. Each getter loads rows
 * untracked, sorts them, turns the JSON names column into a dictionary and maps every row to a
 * DTO; GetOptionsAsync reuses those getters to build filtered form options. Every Save* method for
 * a coded entry goes through SaveAsync, which finds or creates the entry, validates and stores the
 * names, then runs a per-type callback for the type's own rules before one SaveChangesAsync. EU
 * membership periods are keyed by Guid and use their own save and delete path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.EntityFrameworkCore;

using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Dictionaries;

/// <summary>
/// Słowniki referencyjne. <see cref="IReferenceData"/> odczytuje je, <see cref="IReferenceDataSetup"/> dokłada
/// brakującą wartość i zarządza ich listami.
/// Zapisywane przez jeden serwis, bo te same reguły obowiązują prawie wszystkie: unikalny kod dodawany raz, nazwa
/// w co najmniej jednym języku (i nie dłuższa niż pole), kolejność, aktywność. Nazwy trzymane są w kolumnie JSON.
/// </summary>
public sealed class DictionaryService(CoreDbContext db, IBusinessCalendar calendar) : IReferenceData, IReferenceDataSetup
{
    /// <summary>
    /// Rows are sorted by Order, then by Code for equal Order, and materialised before mapping, so
    /// ReadNames runs in memory on each loaded row.
    /// </summary>
    public async Task<IReadOnlyList<UnitDto>> GetUnitsAsync(CancellationToken cancellationToken = default) =>
        (await db.Units.AsNoTracking().OrderBy(u => u.Order).ThenBy(u => u.Code).ToListAsync(cancellationToken))
            .Select(u => new UnitDto(u.Code, ReadNames(u), u.Precision, u.IsActive, u.Order))
            .ToList();

    /// <summary>
    /// Within the same Order the higher rate comes first, e.g. 23 before 8 before 0.
    /// </summary>
    public async Task<IReadOnlyList<VatRateDto>> GetVatRatesAsync(CancellationToken cancellationToken = default) =>
        (await db.VatRates.AsNoTracking().OrderBy(r => r.Order).ThenByDescending(r => r.Rate).ToListAsync(cancellationToken))
            .Select(r => new VatRateDto(r.Code, r.Rate, ReadNames(r), r.ValidFrom, r.ValidTo, r.IsActive, r.Order,
                r.Kind, r.ExemptionBasis))
            .ToList();

    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default) =>
        (await db.PaymentMethods.AsNoTracking().OrderBy(m => m.Order).ThenBy(m => m.Code).ToListAsync(cancellationToken))
            .Select(m => new PaymentMethodDto(m.Code, ReadNames(m), m.Kind, m.IsActive, m.Order))
            .ToList();

    public async Task<IReadOnlyList<CurrencyDto>> GetCurrenciesAsync(CancellationToken cancellationToken = default) =>
        (await db.Currencies.AsNoTracking().OrderBy(c => c.Order).ThenBy(c => c.Code).ToListAsync(cancellationToken))
            .Select(c => new CurrencyDto(c.Code, ReadNames(c), c.Symbol, c.DecimalPlaces, c.IsBase, c.IsActive, c.Order))
            .ToList();

    public async Task<IReadOnlyList<CountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default) =>
        (await db.Countries.AsNoTracking().OrderBy(c => c.Order).ThenBy(c => c.Code).ToListAsync(cancellationToken))
            .Select(c => new CountryDto(c.Code, ReadNames(c), c.Alpha3, c.IsActive, c.Order))
            .ToList();

    /// <summary>
    /// EU periods carry no names, so no JSON is read; sorting by country then start keeps each
    /// country's periods in chronological order.
    /// </summary>
    public async Task<IReadOnlyList<EuCountryDto>> GetEuCountriesAsync(CancellationToken cancellationToken = default) =>
        (await db.EuCountries.AsNoTracking().OrderBy(c => c.Country).ThenBy(c => c.From).ToListAsync(cancellationToken))
            .Select(c => new EuCountryDto(c.Id, c.Country, c.From, c.To))
            .ToList();

    /// <summary>Aktywne wpisy słownika jako opcje lookup'a.</summary>
    public async Task<IReadOnlyList<FormOptionDto>> GetOptionsAsync(string dictionary, DateOnly? day, CancellationToken cancellationToken = default) =>
        dictionary switch
        {
            "payment-methods" =>
                (await GetPaymentMethodsAsync(cancellationToken))
                .Where(m => m.IsActive).Select(m => new FormOptionDto(m.Code, null, Labels(m.Names, m.Code))).ToList(),
            "currencies" =>
                (await GetCurrenciesAsync(cancellationToken))
                .Where(c => c.IsActive).Select(c => new FormOptionDto(c.Code, null, Labels(c.Names, c.Code))).ToList(),
            "vat-rates" =>
                (await GetVatRatesAsync(cancellationToken))
                .Where(r => r.IsValidOn(day ?? calendar.Today)).Select(r => new FormOptionDto(r.Code, null, Labels(r.Names, r.Code))).ToList(),
            "countries" =>
                (await GetCountriesAsync(cancellationToken))
                .Where(c => c.IsActive).Select(c => new FormOptionDto(c.Code, null, Labels(c.Names, c.Code))).ToList(),
            "units" =>
                (await GetUnitsAsync(cancellationToken))
                .Where(u => u.IsActive).Select(u => new FormOptionDto(u.Code, null, Labels(u.Names, u.Code))).ToList(),
            _ => throw new NotFoundException("Dictionary", dictionary)
        };

    /// <summary>
    /// Dokłada jednostkę, której brakuje w słowniku, i przywraca ją, gdy została wyłączona.
    /// </summary>
    public async Task EnsureUnitAsync(string code, string name, int precision, CancellationToken cancellationToken = default)
    {
        // SingleOrDefaultAsync throws if more than one row shares the code; none gives null and
        // leads to creation.
        UnitEntry? existing = await db.Units.SingleOrDefaultAsync(u => u.Code == code, cancellationToken);
        if (existing is not null)
        {
            // Only the active flag is restored; the stored names and precision are kept, and the
            // tracked change is written by the SaveChangesAsync at the end.
            existing.IsActive = true;
        }
        else
        {
            // The new unit goes after all others: the maximum Order plus 10, e.g. max 30 gives 40;
            // an empty table gives null, so 0 + 10 = 10.
            int order = (await db.Units.MaxAsync(u => (int?)u.Order, cancellationToken) ?? 0) + 10;
            // A null code selects the create path, so the code and precision rules of
            // SaveUnitAsync apply and can throw; the unit gets a name under the "pl" key only, and
            // SaveAsync saves it itself.
            await SaveUnitAsync(null, new SaveUnitRequest
            {
                Code = code,
                Names = new Dictionary<string, string> { ["pl"] = name },
                Precision = precision,
                IsActive = true,
                Order = order,
            }, cancellationToken);
        }
        // In the create branch SaveAsync has already saved, so this call matters for the
        // reactivation branch.
        await db.SaveChangesAsync(cancellationToken);
    }

    public Task SaveUnitAsync(string? code, SaveUnitRequest request, CancellationToken cancellationToken) =>
        SaveAsync(db.Units, code, request, entry =>
        {
            // Precision must lie in 0–4 inclusive; 4 travels with the error as the upper bound.
            if (request.Precision is < 0 or > 4)
            {
                throw new DomainException("unit_precision_invalid", 4);
            }
            entry.Precision = request.Precision;
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SaveVatRateAsync(string? code, SaveVatRateRequest request, CancellationToken cancellationToken) =>
        SaveAsync(db.VatRates, code, request, entry =>
        {
            // The rate must be within 0–100 inclusive and Kind a declared enum member, otherwise
            // the whole request is rejected before any field is set.
            if (request.Rate is < 0m or > 100m || !Enum.IsDefined(request.Kind))
            {
                throw new DomainException("vat_rate_invalid");
            }
            // Rodzaj ze stawką wymaga niezerowej stawki, pozostałe rodzaje zerowej.
            if (VatRateKinds.HasValue(request.Kind) == (request.Rate == 0m))
            {
                // Throws when HasValue equals "rate is zero": a kind with a value and rate 0 gives
                // true == true, a kind without one and rate 5 gives false == false; both are
                // rejected.
                throw new DomainException("vat_rate_kind_value");
            }
            // Zmiana rodzaju zmieniłaby wydruk zakupów, które już ją przywołują.
            if (code is not null && entry.Kind != request.Kind)
            {
                // Only on edits; entry.Kind still holds the stored kind here because the
                // assignment comes later, so this check must stay before it.
                throw new DomainException("vat_rate_kind_locked");
            }
            // Blank text becomes null and other text is trimmed, so the 256 limit applies to the
            // trimmed length.
            string? basis = string.IsNullOrWhiteSpace(request.ExemptionBasis) ? null : request.ExemptionBasis.Trim();
            if (basis?.Length > 256)
            {
                throw new DomainException("vat_rate_basis_too_long", 256);
            }
            // Checked only when both bounds are given; equal dates are allowed, and either bound
            // may be open.
            if (request.ValidFrom is { } from && request.ValidTo is { } to && from > to)
            {
                throw new DomainException("vat_rate_period_invalid");
            }
            // The rate is kept to 4 decimals with decimal.Round's default to-even midpoint rule,
            // e.g. 8.12345 becomes 8.1234.
            entry.Rate = decimal.Round(request.Rate, 4);
            entry.Kind = request.Kind;
            // The exemption basis is kept only for the Exempt kind; for any other kind a supplied
            // basis is cleared.
            entry.ExemptionBasis = request.Kind == VatRateKind.Exempt ? basis : null;
            entry.ValidFrom = request.ValidFrom;
            entry.ValidTo = request.ValidTo;
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SavePaymentMethodAsync(string? code, SavePaymentMethodRequest request, CancellationToken cancellationToken) =>
        SaveAsync(db.PaymentMethods, code, request, entry =>
        {
            // Undeclared enum values such as a cast integer are rejected before assignment.
            if (!Enum.IsDefined(request.Kind))
            {
                throw new DomainException("payment_kind_invalid");
            }
            entry.Kind = request.Kind;
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SaveCurrencyAsync(string? code, SaveCurrencyRequest request, CancellationToken cancellationToken) =>
        SaveAsync(db.Currencies, code, request, async entry =>
        {
            // Only new currencies are checked: the code as sent, untrimmed, must be exactly three
            // capital letters A–Z, so "EUR" passes and "eur" fails.
            if (code is null && !Regex.IsMatch(request.Code ?? "", "^[A-Z]{3}$"))
            {
                throw new DomainException("currency_code_invalid");
            }
            if (request.DecimalPlaces is < 0 or > 4)
            {
                throw new DomainException("currency_decimals_invalid");
            }
            // Read untracked from the database, so this is the stored flag before this save; a new
            // currency has no row yet and counts as not base.
            bool wasBase = await db.Currencies.AsNoTracking().AnyAsync(c => c.Code == entry.Code && c.IsBase, cancellationToken);
            // Waluty bazowej nie da się odznaczyć ani wyłączyć — zmienia ją tylko wskazanie innej jako bazowej.
            if (wasBase)
            {
                // The current base currency must stay base and active in the request.
                if (!request.IsBase || !request.IsActive)
                {
                    throw new DomainException("currency_base_required");
                }
            }
            else if (request.IsBase)
            {
                if (!request.IsActive)
                {
                    throw new DomainException("currency_base_required");
                }
                // The bulk update runs immediately in the database and clears the flag on every
                // current base row before SaveChangesAsync, leaving this entry as the only one set
                // after the save; tracked entities are not updated by it.
                await db.Currencies.Where(c => c.IsBase).ExecuteUpdateAsync(s => s.SetProperty(c => c.IsBase, false), cancellationToken);
            }
            entry.Symbol = string.IsNullOrWhiteSpace(request.Symbol) ? null : request.Symbol.Trim();
            entry.DecimalPlaces = request.DecimalPlaces;
            entry.IsBase = request.IsBase;
            // For existing rows IsBase is forced into the UPDATE, because the bulk update changed
            // rows behind the change tracker and the tracked snapshot can no longer be relied on;
            // added rows insert every column anyway.
            if (db.Entry(entry).State != EntityState.Added)
            {
                db.Entry(entry).Property(c => c.IsBase).IsModified = true;
            }
        }, cancellationToken);

    public Task SaveCountryAsync(string? code, SaveCountryRequest request, CancellationToken cancellationToken) =>
        SaveAsync(db.Countries, code, request, async entry =>
        {
            // Only new countries are checked, on the trimmed code.
            if (code is null && !DictionaryRules.IsCountryCode(request.Code?.Trim()))
            {
                throw new DomainException("country_code_invalid");
            }
            // Blank input clears Alpha3; other input is trimmed and upper-cased before validation,
            // so " pol " is checked as "POL".
            string? alpha3 = string.IsNullOrWhiteSpace(request.Alpha3) ? null : request.Alpha3.Trim().ToUpperInvariant();
            if (alpha3 is not null && !DictionaryRules.IsAlpha3(alpha3))
            {
                throw new DomainException("country_alpha3_invalid");
            }
            // Alpha3 must be unique among other countries; the entry's own code is excluded so
            // re-saving an unchanged value passes.
            if (alpha3 is not null && await db.Countries.AnyAsync(c => c.Alpha3 == alpha3 && c.Code != entry.Code, cancellationToken))
            {
                throw new DomainException("country_alpha3_taken", alpha3);
            }
            entry.Alpha3 = alpha3;
        }, cancellationToken);

    /// <summary>
    /// Wpis "kraj UE od–do". Okresy nie mogą na siebie nachodzić dla tego samego kodu: z takich wpisów nie powstałoby
    /// jedno jednoznaczne okno obowiązywania.
    /// </summary>
    public async Task<Guid> SaveEuCountryAsync(Guid? id, SaveEuCountryRequest request, CancellationToken cancellationToken)
    {
        // A missing country becomes an empty code, which fails the lookup below and reports
        // country_unknown.
        string country = request.Country?.Trim().ToUpperInvariant() ?? "";
        // The code must already exist in the country dictionary, active or not.
        if (!await db.Countries.AnyAsync(c => c.Code == country, cancellationToken))
        {
            throw new DomainException("country_unknown", country);
        }
        // An end before the start is rejected; equal dates give a one-day period, and a null end
        // means open-ended.
        if (request.To is { } to && to < request.From)
        {
            throw new DomainException("eu_country_period_invalid");
        }
        // Other periods of the same country; when creating, id is null and every row of the
        // country is compared.
        List<EuCountryEntry> others = await db.EuCountries.AsNoTracking()
            .Where(c => c.Country == country && c.Id != id).ToListAsync(cancellationToken);
        // Closed-interval overlap with a null end treated as DateOnly.MaxValue: against a period
        // from day 10 with no end, a new period of days 1–9 passes (10 <= 9 is false), while days
        // 1–10 overlaps because the shared day counts.
        if (others.Any(o => o.From <= (request.To ?? DateOnly.MaxValue) && request.From <= (o.To ?? DateOnly.MaxValue)))
        {
            throw new DomainException("eu_country_period_overlaps", country);
        }
        EuCountryEntry entry;
        if (id is { } existing)
        {
            // Editing needs an existing row; an unknown id throws NotFoundException.
            entry = await db.EuCountries.FindAsync([existing], cancellationToken) ?? throw new NotFoundException(nameof(EuCountryEntry), existing);
        }
        else
        {
            entry = new EuCountryEntry();
            db.EuCountries.Add(entry);
        }
        entry.Country = country;
        entry.From = request.From;
        entry.To = request.To;
        await db.SaveChangesAsync(cancellationToken);
        // The key of the saved row is returned, for new and edited entries alike.
        return entry.Id;
    }

    public async Task DeleteEuCountryAsync(Guid id, CancellationToken cancellationToken)
    {
        // Deleting an unknown id throws instead of silently doing nothing.
        EuCountryEntry entry = await db.EuCountries.FindAsync([id], cancellationToken) ?? throw new NotFoundException(nameof(EuCountryEntry), id);
        db.EuCountries.Remove(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Wspólna ścieżka zapisu: tworzy wpis o wolnym kodzie albo zmienia istniejący, waliduje nazwy we wszystkich
    /// kulturach naraz i zapisuje je jako JSON.
    /// </summary>
    private async Task SaveAsync<TEntry>(DbSet<TEntry> set, string? code, SaveDictionaryEntryRequest request, Func<TEntry, Task> apply, CancellationToken cancellationToken)
        where TEntry : DictionaryEntry, new()
    {
        TEntry entry;
        // A null code means create; otherwise the code selects the entry and request.Code is
        // ignored, so codes never change after creation.
        if (code is null)
        {
            string newCode = request.Code?.Trim() ?? "";
            // ValidateCode returns an error key or null; the key becomes the exception message.
            if (DictionaryRules.ValidateCode(newCode) is { } invalid)
            {
                throw new DomainException(invalid);
            }
            // Duplicate codes are checked against the database before the new entry is added.
            if (await set.AnyAsync(e => e.Code == newCode, cancellationToken))
            {
                throw new DomainException("dictionary_code_taken", newCode);
            }
            entry = new TEntry { Code = newCode };
            set.Add(entry);
        }
        else
        {
            TEntry? existing = await set.SingleOrDefaultAsync(e => e.Code == code, cancellationToken);
            entry = existing ?? throw new NotFoundException(typeof(TEntry).Name, code);
        }
        // Names in unsupported cultures or with blank values are dropped without error, and the
        // rest are trimmed, so a request of only such names ends up empty.
        Dictionary<string, string> names = (request.Names ?? new Dictionary<string, string>())
            .Where(n => SupportedCultures.All.Contains(n.Key) && !string.IsNullOrWhiteSpace(n.Value))
            .ToDictionary(n => n.Key, n => n.Value.Trim());
        // At least one name must remain, and each trimmed name may have at most 100 characters;
        // both failures share one error key.
        if (names.Count == 0 || names.Values.Any(n => n.Length > 100))
        {
            throw new DomainException("dictionary_name_required", 100);
        }
        // The names replace the whole JSON column, so a culture left out of the request is
        // removed.
        entry.Names = JsonSerializer.Serialize(names);
        entry.IsActive = request.IsActive;
        entry.Order = request.Order;
        // The callback runs after the common fields are set and before saving; when it throws,
        // this call never reaches SaveChangesAsync.
        await apply(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    private static IReadOnlyDictionary<string, string> ReadNames(DictionaryEntry entry)
    {
        try
        {
            // A stored JSON "null" yields an empty dictionary, as does malformed JSON below, so
            // one bad row does not fail a whole list.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(entry.Names) ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// An entry without names gets its code as the label under "en", so every option has some text.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Labels(IReadOnlyDictionary<string, string> names, string code) =>
        names.Count > 0 ? names : new Dictionary<string, string> { ["en"] = code };
}
