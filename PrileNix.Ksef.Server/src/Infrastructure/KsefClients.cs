/*
 * Keeps one KsefClientSet per pair of API and lighthouse URLs, built on first request and shared
 * afterwards. On dispose it releases only the sets that were actually built.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace PrileNix.Ksef.Server.Infrastructure;

public sealed class KsefClients(ILoggerFactory loggerFactory) : IDisposable
{
    private readonly ConcurrentDictionary<string, Lazy<KsefClientSet>> _sets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Para klientów dla endpointu — raz zainicjalizowana, reużywana przez wątki.</summary>
    public KsefClientSet For(KsefEndpoint endpoint)
    {
        // The key joins both URLs with a pipe and ignores case. If two threads race in GetOrAdd,
        // only the stored Lazy is ever read, so just one client set is constructed.
        var set = _sets.GetOrAdd(
            endpoint.ApiUrl + "|" + endpoint.LighthouseUrl, _ =>
            new Lazy<KsefClientSet>(() => new KsefClientSet(
                endpoint.ApiUrl, endpoint.LighthouseUrl, loggerFactory)));

        return set.Value;
    }

    public void Dispose()
    {
        foreach (var set in _sets.Values.Where(s => s.IsValueCreated))
        {
            set.Value.Dispose();
        }
    }
}
