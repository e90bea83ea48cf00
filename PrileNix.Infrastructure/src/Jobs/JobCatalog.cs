/*
 * Indexes the job registrations supplied through dependency injection by key. It offers lookup by
 * key and a key list filtered to jobs whose modules are available.
 */
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Jobs;

/// <summary>Catalog of known jobs built from plugin registrations.</summary>
public sealed class JobCatalog
{
    private readonly Dictionary<string, ScheduledJobRegistration> _jobs;

    public JobCatalog(IEnumerable<ScheduledJobRegistration> registrations)
    {
        // DistinctBy keeps the first registration for each key and drops later duplicates, so
        // ToDictionary cannot throw on a repeated key. Lookups are case-sensitive.
        _jobs = registrations
            .DistinctBy(r => r.Key)
            .ToDictionary(r => r.Key, StringComparer.Ordinal);
    }

    public IReadOnlyCollection<ScheduledJobRegistration> All => _jobs.Values;
    public string[] Keys => [.. _jobs.Keys];

    public ScheduledJobRegistration? Find(string key)
        => _jobs.GetValueOrDefault(key);

    /// <summary>Keys of jobs belonging to enabled modules only.</summary>
    public string[] AvailableKeys(IServiceProvider scope)
    {
        // When the given provider has no PluginAvailability registered, every catalogued key is
        // returned.
        var availability = scope.GetService<PrileNix.Infrastructure.Plugins.PluginAvailability>();
        if (availability is null)
        {
            return Keys;
        }
        return _jobs.Values.Where(r => availability.IsAvailable(r))
            .Select(r => r.Key).ToArray();
    }
}
