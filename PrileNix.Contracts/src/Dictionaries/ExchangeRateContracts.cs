using System;

namespace PrileNix.Contracts.Dictionaries;

/// <summary>
/// Limity sťahovania a ukladania kurzov.
/// </summary>
public static class ExchangeRateLimits
{
    /// <summary>
    /// Maximálny rozsah jedného stiahnutia v kalendárnych dňoch.
    /// </summary>
    public const int MaxFetchDays = 366;

    /// <summary>
    /// Dátum prvého kurzového lístka.
    /// </summary>
    public static readonly DateOnly FirstTable = new(2002, 1, 2);

    /// <summary>
    /// Horná hranica prijateľného kurzu.
    /// </summary>
    public const decimal MaxRate = 1000000m;

    /// <summary>
    /// Počet desatinných miest kurzu.
    /// </summary>
    public const int Decimals = 6;

    /// <summary>
    /// Maximálna dĺžka poznámky.
    /// </summary>
    public const int MaxNoteLength = 200;
}

/// <param name="Rate">koruna za 1 jednotku cudzej meny</param>
/// <param name="TableNumber">označenie kurzového lístka, z ktorého kurz pochádza</param>
public sealed record ExchangeRateDto(
    string Currency, DateOnly Date, decimal Rate, string TableNumber, ExchangeRateSource Source);

/// <summary>
/// Posledný kurz meny; <paramref name="Previous"/> je predchádzajúci kurz, ak existuje.
/// </summary>
public sealed record LatestExchangeRateDto(ExchangeRateDto Rate, decimal? Previous);

public sealed class SaveExchangeRateRequest
{
    public string Currency { get; set; } = "";
    public DateOnly Date { get; set; }
    /// <summary>
    /// ExchangeRateLimits.MaxRate and Decimals give the bounds and scale for stored rates.
    /// </summary>
    public decimal Rate { get; set; }
    /// <summary>
    /// ExchangeRateLimits.MaxNoteLength caps this note at 200 characters.
    /// </summary>
    public string? Note { get; set; }
}

public sealed class FetchExchangeRatesRequest
{
    /// <summary>
    /// ExchangeRateLimits caps one fetch at MaxFetchDays calendar days, and FirstTable marks the
    /// earliest table date.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
}

/// <param name="Saved">počet uložených kurzov</param>
public sealed record FetchExchangeRatesResult(int Tables, int Saved);
