using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Settings;

namespace PrileNix.Contracts.Server;

/// <summary>
/// A background job known to the platform: the scheduler runs it by cron, the report/run
/// endpoint runs it manually with the same parameters.
/// </summary>
public sealed class ScheduledJobRegistration
{
    /// <summary>Stable key, referenced from process schedulers.</summary>
    public required string Key { get; init; }

    /// <summary>Localization key of the title shown in the log and job selector.</summary>
    public required string TitleKey { get; init; }

    /// <summary>Closed job type resolved from DI within a scope; must implement <see cref="IScheduledJob"/>.</summary>
    public required Type JobType { get; init; }

    /// <summary>Cron expression used by the scheduler.</summary>
    public required string DefaultCron { get; init; }

    /// <summary>Hard upper bound on a single run before it is abandoned.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>False — the scheduler skips the job while its previous run is still executing.</summary>
    public bool AllowConcurrent { get; init; }

    /// <summary>How many times a failed run is retried within the same trigger; 0 — no retry.</summary>
    public int Retries { get; set; }

    /// <summary>Pause between retry attempts.</summary>
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>New installations start the job disabled when false.</summary>
    public bool EnabledByDefault { get; set; } = true;

    /// <summary>Parameters the cron entry and manual start accept, in prompt order.</summary>
    public List<ParameterDefinitionDto> Parameters { get; } = [];
}

/// <summary>Fluent view over a registration.</summary>
public sealed class ScheduledJobBuilder
{
    private readonly ScheduledJobRegistration _registration;

    public ScheduledJobBuilder(ScheduledJobRegistration registration) => _registration = registration;

    /// <summary>Adds a cron parameter.</summary>
    public ScheduledJobBuilder Parameter(string key, string labelKey, ParameterType type,
        string? defaultValue = null, IReadOnlyList<FormOptionDto>? options = null, string? optionsEndpoint = null)
    {
        // Insertion order is the prompt order. Duplicate keys are not rejected.
        _registration.Parameters.Add(new ParameterDefinitionDto(key, labelKey, type, defaultValue, options, optionsEndpoint));
        return this;
    }

    /// <summary>Retry policy for transient faults; the retry count is clamped to 0..10.</summary>
    public ScheduledJobBuilder Retry(int retries, TimeSpan delay)
    {
        // Retry(25, …) stores 10 and Retry(-1, …) stores 0. The delay is stored as given.
        _registration.Retries = Math.Clamp(retries, 0, 10);
        _registration.RetryDelay = delay;
        return this;
    }

    /// <summary>Marks the job as off for new installations.</summary>
    public ScheduledJobBuilder DisabledByDefault()
    {
        _registration.EnabledByDefault = false;
        return this;
    }
}

public static class ScheduledJobServiceCollectionExtensions
{
    /// <summary>
    /// Registers the job as a scoped service and as a registration entry the
    /// catalog and scheduler enumerate.
    /// </summary>
    public static ScheduledJobBuilder AddScheduledJob<TJob>(this IServiceCollection services,
        string key, string titleKey, string defaultCron, TimeSpan? timeout = null, bool allowConcurrent = false)
        where TJob : class, IScheduledJob
    {
        // The job is scoped, so each resolution within a new scope gets a fresh instance, and no
        // state carries over between runs.
        services.AddScoped<TJob>();
        var registration = new ScheduledJobRegistration
        {
            Key = key,
            TitleKey = titleKey,
            JobType = typeof(TJob),
            DefaultCron = defaultCron,
            Timeout = timeout ?? TimeSpan.FromMinutes(5),
            AllowConcurrent = allowConcurrent,
        };
        // Each call adds another singleton entry, which consumers enumerate as a collection.
        // Calling twice with the same key yields two entries, because nothing here checks for
        // duplicates.
        services.AddSingleton(registration);
        // The builder mutates this same singleton instance, so its calls still take effect after
        // the registration is already in the container.
        return new ScheduledJobBuilder(registration);
    }
}
