/*
 * Runs a hosted background loop that, after a one-minute start delay, periodically refreshes the
 * online licence and, when the refresh result asks for it, sends a heartbeat. The interval is read
 * from configuration once, at start. A failed cycle is logged and retried on the next one, and
 * cancellation of the stopping token ends the loop quietly.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>
/// Keeps the copy of the online licence fresh in the background and reports the
/// heartbeat.
/// </summary>
public sealed class OnlineLicenseRefresher : BackgroundService
{
    private readonly OnlineLicense _online;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OnlineLicenseRefresher> _logger;

    public OnlineLicenseRefresher(OnlineLicense online, IConfiguration configuration, ILogger<OnlineLicenseRefresher> logger)
    {
        _online = online;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Publisher:RefreshHours defaults to 6 and is clamped to between 15 minutes and one week;
        // for example, 0.1 becomes 0.25 and 500 becomes 168.
        var hours = Math.Clamp(_configuration.GetValue("Publisher:RefreshHours", 6d), 0.25, 24 * 7);

        try
        {
            // Let the service start before reaching the issuer.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // While not connected, nothing is refreshed or sent and the loop simply waits
                    // for the next interval.
                    if (await _online.IsConnectedAsync(stoppingToken))
                    {
                        var status = await _online.RefreshAsync(stoppingToken);
                        if (status.LastError is not null)
                        {
                            _logger.LogWarning("The licence online was not downloaded: {Error}", status.LastError);
                        }

                        // The heartbeat flag comes from the refresh result. status is then
                        // replaced by the heartbeat result so that its error can be logged.
                        if (status.Heartbeat)
                        {
                            status = await _online.SendHeartbeatAsync(stoppingToken);
                            if (status.HeartbeatError is not null)
                            {
                                _logger.LogWarning("The heartbeat was not sent: {Error}", status.HeartbeatError);
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A network failure must not bring the host down; the next cycle
                    // tries again.
                    _logger.LogError(ex, "The refresh of the licence online failed");
                }

                // This wait follows every cycle, whether it succeeded, failed or was skipped.
                await Task.Delay(TimeSpan.FromHours(hours), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host shutdown.
        }
    }
}
