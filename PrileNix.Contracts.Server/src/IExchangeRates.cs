using PrileNix.Contracts.Dictionaries;

namespace PrileNix.Contracts.Server;

/// <summary>Exchange rates as documents take them.</summary>
public interface IExchangeRates
{
    /// <summary>The rate of <paramref name="currency"/> from the last working day before <paramref name="day"/>.</summary>
    Task<ExchangeRateDto> BeforeAsync(string currency, DateOnly day, CancellationToken cancellationToken = default);
}
