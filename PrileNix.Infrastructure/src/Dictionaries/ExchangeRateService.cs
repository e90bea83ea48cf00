using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Dictionaries;

/// <summary>
/// Tabele kursów NBP (kody A i B) i ręczne wprowadzenia.<br />
/// Pobiera kursy przez klienta HTTP <see cref="NbpClient" /> i obsługuje
/// wpisywanie kursów ręcznych.
/// </summary>
public sealed class ExchangeRateService(CoreDbContext db, IReferenceData dictionaries, NbpClient nbp,
    IBusinessCalendar calendar, IMemoryCache cache, TimeProvider clock) : IExchangeRates
{
    /// <summary>Waluta bazowa kursów NBP.</summary>
    private const string BaseCurrency = "PLN";

    /// <summary>Ile dni wstecz szukać kursu w NBP przy weryfikacji.</summary>
    private const int SearchDays = 14;

    /// <summary>Najdłuższa luka w dostępnych datach kursów (święto + weekend).</summary>
    private const int MaxGapDays = 7;

    /// <inheritdoc />
    public async Task<ExchangeRateDto> BeforeAsync(string currency, DateOnly day,
        CancellationToken cancellationToken = default)
    {
        // BeforeAsync accepts inactive currencies, so rates for past events in a currency that has
        // since been deactivated can still be read.
        var code = await ForeignAsync(currency, false, cancellationToken);
        // Ostatni dzień roboczy przed datą zdarzenia (najpóźniej przed dzisiejszym
        // dniem): kurs z tego dnia powinien być już zapisany.
        var expected = LastWorkingDayBefore(day < calendar.Today ? day : calendar.Today);
        // The strict "before day" lookup means a rate dated on the event day itself is never used,
        // only one from an earlier day.
        var stored = await LastBeforeAsync(code, day, cancellationToken);
        // NBP is only consulted when nothing is stored or the stored rate is older than the
        // expected working day. A fresh enough row is returned without any network call.
        if (stored == null || stored.Date < expected)
        {
            stored = await VerifyAsync(code, day, expected, stored, cancellationToken);
        }

        // VerifyAsync returns null when even after importing no acceptable rate exists, which is
        // reported as a missing rate.
        return stored ?? throw new DomainException("exchange_rate_missing", code, day);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LatestExchangeRateDto>> LatestAsync(CancellationToken cancellationToken)
    {
        var result = new List<LatestExchangeRateDto>();
        var currencies = await dictionaries.GetCurrenciesAsync(cancellationToken);
        foreach (var currency in currencies.Where(c => c is { IsActive: true, IsBase: false }))
        {
            var latest = await db.ExchangeRates.AsNoTracking()
                .Where(r => r.Currency == currency.Code)
                .OrderByDescending(r => r.Date)
                .Take(2)
                .ToListAsync(cancellationToken);
            if (latest.Count > 0)
            {
                // The second newest rate is passed on for comparison. It is null when the currency
                // has only one stored rate.
                result.Add(new LatestExchangeRateDto(ToDto(latest[0]), latest.Count > 1 ? latest[1].Rate : null));
            }
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<FetchExchangeRatesResult> FetchAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        // Clamping to today happens before the range check, so a future end date is shortened
        // rather than rejected.
        to = to < calendar.Today ? to : calendar.Today;
        // A day difference of 365 is the maximum, i.e. 366 calendar days inclusive.
        if (from < ExchangeRateLimits.FirstTable || from > to || to.DayNumber - from.DayNumber >= 366)
        {
            throw new DomainException("exchange_rates_range", ExchangeRateLimits.FirstTable, 366);
        }

        return await ImportAsync(from, to, null, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<(FetchExchangeRatesResult? Result, bool TodayMissing)> FetchNewAsync(int firstDays,
        CancellationToken cancellationToken)
    {
        var currencies = await dictionaries.GetCurrenciesAsync(cancellationToken);
        if (!currencies.Any(c => c is { IsActive: true, IsBase: false }))
        {
            // Tabela walut nie skonfigurowana — nie ma czego pobierać.
            return (null, false);
        }

        var today = calendar.Today;
        var last = await db.ExchangeRates.Where(r => r.Source == ExchangeRateSource.Nbp).MaxAsync(r => (DateOnly?)r.Date, cancellationToken);
        // Even when tables are up to date, the last MaxGapDays days are fetched again so late or
        // corrected tables are picked up. Example: last = yesterday gives from = today − 7.
        // Repeats are harmless because the upsert skips unchanged rows.
        var from = last.HasValue
            ? Min(last.Value.AddDays(1), today.AddDays(-MaxGapDays))
            : today.AddDays(-Math.Clamp(firstDays, 1, 365)); // pierwsze uruchomienie
        // The floor of today − 365 keeps the range within FetchAsync's 366-day limit. Without it,
        // a long gap since the last import would throw.
        var oldest = today.AddDays(-365);
        var result = await FetchAsync(from < oldest ? oldest : from, today, cancellationToken);
        // Only NBP rows count, so a manual rate for today does not suppress the warning.
        // Non-working days never warn.
        var todayMissing = PublicHolidays.IsWorkingDay(today)
                           && !await db.ExchangeRates.AnyAsync(r => r.Source == ExchangeRateSource.Nbp && r.Date == today,
                               cancellationToken);

        return (result, todayMissing);
    }

    /// <inheritdoc />
    public async Task<Guid> SaveManualAsync(Guid? id, SaveExchangeRateRequest request, string userName,
        CancellationToken cancellationToken)
    {
        var code = await ForeignAsync(request.Currency, true, cancellationToken);
        // At most 6 decimal places: 4.123456 passes, 4.1234567 is rejected.
        if (request.Rate <= 0 || request.Rate > 1_000_000m
            || decimal.Round(request.Rate, 6) != request.Rate)
        {
            throw new DomainException("exchange_rate_invalid", 6);
        }

        if (request.Date < ExchangeRateLimits.FirstTable || request.Date > calendar.Today
            || !PublicHolidays.IsWorkingDay(request.Date))
        {
            throw new DomainException("exchange_rate_day");
        }

        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        if (note?.Length > 200)
        {
            throw new DomainException("exchange_rate_note", 200);
        }

        // The edited entry itself is excluded. A rate of any source on the same currency and day,
        // including NBP, blocks the save.
        if (await db.ExchangeRates.AnyAsync(r => r.Currency == code && r.Date == request.Date && r.Id != id, cancellationToken))
        {
            throw new DomainException("exchange_rate_exists", code, request.Date);
        }

        // ManualAsync rejects NBP rows, so editing can never turn an imported rate into a manual
        // one.
        var entry = id.HasValue
            ? await ManualAsync(id.Value, cancellationToken)
            : db.ExchangeRates.Add(new ExchangeRateEntry { Id = Guid.CreateVersion7(), Currency = code }).Entity;
        entry.Currency = code;
        entry.Date = request.Date;
        entry.Rate = request.Rate;
        entry.Source = ExchangeRateSource.Manual;
        entry.Note = note;
        entry.UserName = userName;
        entry.SavedAt = clock.GetUtcNow();
        await db.SaveChangesAsync(cancellationToken);

        return entry.Id;
    }

    /// <inheritdoc />
    public async Task DeleteManualAsync(Guid id, CancellationToken cancellationToken)
    {
        db.ExchangeRates.Remove(await ManualAsync(id, cancellationToken));
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<SaveExchangeRateRequest> GetManualAsync(Guid id, CancellationToken cancellationToken)
    {
        var entry = await ManualAsync(id, cancellationToken);

        return new SaveExchangeRateRequest { Currency = entry.Currency, Date = entry.Date, Rate = entry.Rate, Note = entry.Note };
    }

    /// <summary>Ostatni dzień roboczy przed podanym — wprost, bez ciągu dat.</summary>
    private static DateOnly LastWorkingDayBefore(DateOnly day)
    {
        do
        {
            day = day.AddDays(-1);
        } while (!PublicHolidays.IsWorkingDay(day));

        return day;
    }

    /// <summary>Mniejsza z dat.</summary>
    private static DateOnly Min(DateOnly a, DateOnly b) => a < b ? a : b;

    /// <summary>
    /// Sprawdza w NBP, czy nie ma nowszego kursu, i zwraca ostatni zapisany
    /// kurs, o ile jest dość świeży. Chroni przed awarią zadania aktualizującego;
    /// wynik sprawdzenia jest zapamiętywany na 12 godzin.
    /// </summary>
    private async Task<ExchangeRateDto?> VerifyAsync(string code, DateOnly day, DateOnly expected,
        ExchangeRateDto? known, CancellationToken cancellationToken)
    {
        // The key is per currency and expected day, so NBP is asked at most once per 12 hours for
        // that pair, even if the rate is still missing afterwards.
        var checkedKey = $"nbp:verified:{code}:{expected:yyyyMMdd}";
        if (!cache.TryGetValue(checkedKey, out _))
        {
            // The search resumes the day after the known rate when that rate is within SearchDays.
            // Otherwise it searches the whole 14-day window.
            var from = known is { Date: var since } && since >= expected.AddDays(-SearchDays)
                ? since.AddDays(1)
                : expected.AddDays(-SearchDays);
            try
            {
                if (from < ExchangeRateLimits.FirstTable)
                {
                    from = ExchangeRateLimits.FirstTable; // pierwsza tabela NBP — nic wcześniej nie szukamy
                }

                // This is false only when the FirstTable clamp pushed from past expected, in which
                // case there is nothing to import.
                if (from <= expected)
                {
                    // The code is passed as an extra wanted currency so an inactive currency is
                    // imported too.
                    await ImportAsync(from, expected, code, cancellationToken);
                }
            }
            catch (DomainException ex) when (ex.Code == "exchange_rates_unavailable")
            {
                // NBP niedostępny przy weryfikacji — nie wolno przeliczyć po
                // niewłaściwym (za starym) kursie.
                throw new DomainException("exchange_rate_unverified", code, day);
            }

            // This is reached only when the import did not throw, so an NBP outage is retried on
            // the next call.
            cache.Set(checkedKey, true, TimeSpan.FromHours(12));
        }

        var stored = await LastBeforeAsync(code, day, cancellationToken);

        // A manual rate must reach the expected day. An NBP rate may be up to MaxGapDays older,
        // covering days with no published table.
        return stored is { Date: var date } && (date >= expected
                                                || (stored.Source == ExchangeRateSource.Nbp
                                                    && date >= expected.AddDays(-MaxGapDays)))
            ? stored
            : null;
    }

    /// <summary>Ostatni zapisany kurs waluty przed daną datą (bez sprawdzania świeżości).</summary>
    private async Task<ExchangeRateDto?> LastBeforeAsync(string code, DateOnly day, CancellationToken cancellationToken)
    {
        var row = await db.ExchangeRates.AsNoTracking()
            .Where(r => r.Currency == code && r.Date < day)
            .OrderByDescending(r => r.Date)
            .FirstOrDefaultAsync(cancellationToken);

        return row == null ? null : ToDto(row);
    }

    /// <summary>
    /// Pobiera tabele kursów NBP (A i B) za zakres i zapisuje je do odczytu. Dane
    /// przychodzą z zewnątrz i są walidowane przez <see cref="NbpClient" />.
    /// Kurs NBP zastępuje kurs ręczny z tego samego dnia.
    /// </summary>
    private async Task<FetchExchangeRatesResult> ImportAsync(DateOnly from, DateOnly to, string? also,
        CancellationToken cancellationToken)
    {
        var currencies = await dictionaries.GetCurrenciesAsync(cancellationToken);
        EnsurePolishBase(currencies);
        var wanted = currencies
            .Where(c => c is { IsActive: true, IsBase: false }).Select(c => c.Code)
            .ToHashSet(StringComparer.Ordinal);
        if (also != null)
        {
            wanted.Add(also);
        }

        var tables = 0;
        var saved = 0;
        // Maks. 93 dni na zapytanie.
        for (var start = from; start <= to; start = start.AddDays(93))
        {
            // Each chunk is start..start+92 inclusive, i.e. 93 days. 366 days become chunks of 93,
            // 93, 93 and 87.
            var result = await nbp.GetTablesAsync(start, Min(to, start.AddDays(92)), cancellationToken);
            tables += result.Count;
            foreach (var table in result)
            {
                // Non-positive mid rates and currencies not wanted are skipped.
                foreach (var rate in table.Rates.Where(r => r.Mid > 0 && wanted.Contains(r.Code)))
                {
                    // The value added is the number of affected rows. It is 0 when the row existed
                    // unchanged, because of the upsert's WHERE clause.
                    saved += await SaveAsync(rate.Code, table, rate.Mid, cancellationToken);
                }
            }
        }

        return new FetchExchangeRatesResult(tables, saved);
    }

    /// <summary>
    /// Dopisuje kurs waluty upsertem po kluczu naturalnym (waluta + data), jedną
    /// instrukcją SQL. Istniejący wiersz jest nadpisywany tylko, gdy zmieniło się
    /// źródło, kurs lub numer tabeli; kurs ręczny zostaje zastąpiony kursem NBP.
    /// </summary>
    private Task<int> SaveAsync(string code, NbpTable table, decimal mid, CancellationToken cancellationToken)
        => db.Database.ExecuteSqlAsync($"""
            INSERT INTO core.exchange_rates AS r ("Id", "Currency", "Date", "Rate", "TableNumber", "Source", "Note", "UserName", "SavedAt")
            VALUES ({Guid.CreateVersion7()}, {code}, {table.Date}, {mid}, {table.Number}, {"Nbp"}, NULL, NULL, {clock.GetUtcNow()})
            ON CONFLICT ("Currency", "Date") DO UPDATE
            SET "Rate" = EXCLUDED."Rate", "TableNumber" = EXCLUDED."TableNumber", "Source" = EXCLUDED."Source",
                "Note" = NULL, "UserName" = NULL, "SavedAt" = EXCLUDED."SavedAt"
            WHERE r."Source" <> EXCLUDED."Source" OR r."Rate" <> EXCLUDED."Rate"
                OR r."TableNumber" IS DISTINCT FROM EXCLUDED."TableNumber"
            """, cancellationToken);

    /// <summary>
    /// Waluta kursu — skonfigurowana waluta inna niż bazowa (PLN), przy
    /// <paramref name="activeOnly" /> tylko aktywna. Kod nieskonfigurowany jest odrzucany.
    /// </summary>
    private async Task<string> ForeignAsync(string currency, bool activeOnly, CancellationToken cancellationToken)
    {
        var currencies = await dictionaries.GetCurrenciesAsync(cancellationToken);
        EnsurePolishBase(currencies);
        // Null is treated like an empty code, which matches no currency and is rejected below.
        var code = (currency ?? "").Trim().ToUpperInvariant();
        // With activeOnly false, inactive currencies are still found. The base currency is never
        // returned.
        var found = currencies.FirstOrDefault(c => c.Code == code && !c.IsBase && (c.IsActive || !activeOnly))?.Code;
        if (found == null)
        {
            throw new DomainException("exchange_rate_currency", code);
        }

        return found;
    }

    /// <summary>Sprawdza, czy walutą bazową słownika walut jest PLN.</summary>
    private static void EnsurePolishBase(IReadOnlyList<CurrencyDto> currencies)
    {
        // This also throws when no currency is marked as base.
        if (currencies.FirstOrDefault(c => c.IsBase)?.Code != BaseCurrency)
        {
            throw new DomainException("exchange_rates_base");
        }
    }

    /// <summary>Kurs ręczny do usunięcia lub modyfikacji (kurs NBP jest chroniony).</summary>
    private async Task<ExchangeRateEntry> ManualAsync(Guid id, CancellationToken cancellationToken)
    {
        // An unknown id is reported as not found, while an NBP row is reported as protected.
        var entry = await db.ExchangeRates.SingleOrDefaultAsync(r => r.Id == id, cancellationToken)
                    ?? throw new NotFoundException("ExchangeRate", id);
        if (entry.Source != ExchangeRateSource.Manual)
        {
            throw new DomainException("exchange_rate_nbp");
        }

        return entry;
    }

    private static ExchangeRateDto ToDto(ExchangeRateEntry e) =>
        new(e.Currency, e.Date, e.Rate, e.TableNumber, e.Source);
}
