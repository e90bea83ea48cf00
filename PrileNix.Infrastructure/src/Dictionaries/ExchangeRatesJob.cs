using PrileNix.Contracts.Dictionaries;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Dictionaries;

/// <summary>
/// Zadanie pobierające z NBP tabele kursów od ostatniej zapisanej
/// (parametr <c>days</c> określa zakres przy pierwszym uruchomieniu).
/// Ostrzega, gdy dzisiejszego kursu nie ma.
/// </summary>
public sealed class ExchangeRatesJob : IScheduledJob
{
    private readonly ExchangeRateService _rates;
    private readonly IStringLocalizer _localizer;

    /// <summary>Tworzy zadanie z usługą kursów walut i lokalizatorem.</summary>
    public ExchangeRatesJob(ExchangeRateService rates, IStringLocalizer localizer)
    {
        _rates = rates;
        _localizer = localizer;
    }

    /// <inheritdoc />
    public async Task<JobResult> ExecuteAsync(JobContext context, CancellationToken cancellationToken)
    {
        // A missing or non-numeric "days" falls back to 60. The service clamps it to 1..365 and
        // uses it only while no NBP rate is stored.
        var firstDays = int.TryParse(context.Parameters.GetValueOrDefault("days"), out var d) ? d : 60;
        (FetchExchangeRatesResult? result, bool todayMissing) fetched;
        // Only DomainException becomes a localized failure. Other exceptions propagate out of the
        // job.
        try
        {
            fetched = await _rates.FetchNewAsync(firstDays, cancellationToken);
        }
        catch (DomainException ex)
        {
            // Brak kursów walut i niedostępność NBP.
            return JobResult.Failure(_localizer["Error." + ex.Code]);
        }

        if (fetched.result == null)
        {
            // No foreign currency is configured, so the job counts as a success with no summary.
            return JobResult.Success("-"); // tabela walut nieskonfigurowana — nie ma czego pobierać
        }

        var message = _localizer["Job.core.exchange-rates.Summary", fetched.result.Tables, fetched.result.Saved].Value;

        // The warning keeps the import summary and appends the missing-rate notice.
        return fetched.todayMissing
            ? JobResult.Warning(message + " " + (string)_localizer["Job.core.exchange-rates.TodayMissing"])
            : JobResult.Success(message);
    }
}
