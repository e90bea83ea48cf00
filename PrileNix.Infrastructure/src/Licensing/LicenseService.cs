using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Plugins;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;
using PrileNix.Licensing;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>
/// Digitally signed licence bound to an installation. The public key comes from
/// <see cref="LicenseTrust"/>, supplied by the composition root.
/// </summary>
public sealed class LicenseService(
    LicenseTrust trust,
    TimeProvider clock,
    ILogger<LicenseService> logger,
    SystemDatabase? system = null,
    IConfiguration? configuration = null)
{
    /// <summary>
    /// Configuration key of the licence file: when present and the installation has stored no
    /// licence, the licence is installed from it at start-up (<see cref="LoadAsync"/>).
    /// </summary>
    public const string LicenseFileKey = "License:File";

    /// <summary>
    /// Read only when the installation row is first created; a missing, unparsable or empty Guid
    /// yields a new random id.
    /// </summary>
    public const string InstallationIdKey = "System:InstallationId";

    /// <summary>Raised whenever the licence state is replaced.</summary>
    public event Action? Changed;
    /// <summary>
    /// Until LoadAsync applies the stored row, the id is a random one per instance, so Read refuses
    /// any licence signed for the real installation.
    /// </summary>
    private Snapshot _current = new(Guid.NewGuid(), null, null, null, null);

    public Guid InstallationId => _current.InstallationId;
    public LicenseData? License => _current.License;
    public string? Error => _current.Error;
    public DateTimeOffset? InstalledAt => _current.InstalledAt;
    public string? InstalledBy => _current.InstalledBy;

    /// <summary>
    /// <see cref="TimeProvider.GetLocalNow"/>, not <c>DateTimeOffset.Now</c>: the licence dates
    /// are local dates, and the injected clock lets the tests replace the time.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(clock.GetLocalNow().DateTime);

    /// <summary>
    /// Recomputed on each access from License and Today, so the state moves with the date without
    /// raising Changed.
    /// </summary>
    public LicenseState State => LicenseTerms.StateOf(License, Today);
    public bool IsReadOnly => State == LicenseState.ReadOnly;

    /// <summary>Closed modules may distribute only with a licence covering it.</summary>
    public bool Distributes(PluginManifest manifest) => DistributionRefusal(manifest) is null;

    /// <summary>
    /// The reason a module of the given manifest may not be distributed; <c>null</c> when it
    /// may. An internal module needs an internal licence, a dedicated one a licence whose customer
    /// the manifest names — an installation without a licence distributes neither.
    /// </summary>
    public string? DistributionRefusal(PluginManifest manifest)
    {
        // Only an explicit false switches the gate off; a missing key gives null and keeps it on.
        if (configuration?.GetValue<bool?>(EnforceDistributionKey) == false) return null;
        // Distributions other than Internal and Dedicated are never refused; a dedicated module
        // needs a non-empty customer key listed in the manifest, compared case-insensitively.
        return manifest.Distribution switch
        {
            PluginDistribution.Internal when License is not { Internal: true } => "plugin_internal",
            PluginDistribution.Dedicated when License?.CustomerKey is not { Length: > 0 } key ||
                                              !manifest.Customers.Contains(key, StringComparer.OrdinalIgnoreCase)
                                              => "plugin_dedicated",
            _ => null
        };
    }

    /// <summary>
    /// Case-insensitive; always false without a licence.
    /// </summary>
    public bool Covers(string pluginId) =>
        License is { } license && license.Plugins.Contains(pluginId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Configuration key that switches off the distribution gate when it is explicitly set to
    /// <c>false</c>; otherwise the gate is on.
    /// </summary>
    public const string EnforceDistributionKey = "Licensing:EnforceDistribution";

    public LicenseNoticeDto Notice()
    {
        var license = License;
        var state = State;
        var days = LicenseTerms.DaysLeft(license, Today);
        // Counts below seven become null, e.g. 6 gives null and 7 gives 7.
        var offlineDays = OfflineDays is >= 7 ? OfflineDays : null;
        // A timed licence is noted from 30 days left down, including any negative count.
        var worthNoting = (offlineDays is >= 7) || state is LicenseState.ReadOnly or LicenseState.Grace
            || (license is { Model: LicenseModel.Timed } && days is <= 30);

        return new LicenseNoticeDto(
            state, license?.Model, license?.Kind, license?.ExpiresOn, days,
            LicenseTerms.ReadOnlyFrom(license), worthNoting)
        {
            OfflineDays = offlineDays
        };
    }

    /// <summary>
    /// How many days have passed since the control server's last successful contact — <c>null</c>
    /// while it is not connected or no success has been recorded. The licence notice reports it
    /// from seven days on.
    /// </summary>
    public int? OfflineDays
    {
        get
        {
            var (connected, lastSuccess) = _online;
            if (!connected || lastSuccess is not { } since) return null;
            // Floored, so 6 days 23 hours gives 6; a last success in the future gives a negative
            // count.
            return (int)Math.Floor((clock.GetUtcNow() - since).TotalDays);
        }
    }

    /// <summary>Records the control server's connection state and its last successful contact.</summary>
    public void ReportOnline(bool connected, DateTimeOffset? lastSuccess) =>
        _online = (connected, lastSuccess);

    /// <summary>The control server's connection state and its last successful contact.</summary>
    private (bool Connected, DateTimeOffset? LastSuccess) _online;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Without a system database the snapshot keeps its random id and no licence.
        if (system == null) return;

        await using var db = system.CreateContext();
        // The installation is the single row with Id 1.
        var record = await db.Installation.SingleOrDefaultAsync(r => r.Id == 1, cancellationToken);
        if (record == null)
        {
            var installationId = Guid.TryParse(configuration?[InstallationIdKey], out var configured)
                && configured != Guid.Empty ? configured : Guid.NewGuid();

            record = new InstallationRecord
            {
                InstallationId = installationId,
                CreatedAt = clock.GetUtcNow()
            };
            db.Installation.Add(record);
            await db.SaveChangesAsync(cancellationToken);
            logger.LogInformation("Installation {InstallationId} created", record.InstallationId);
        }

        // Must run before the file install: InstallAsync checks against the snapshot's
        // InstallationId, which is still the random one until Apply sets it.
        Apply(record);

        // The licence may arrive through configuration as well, as a file path. A licence already
        // stored takes precedence; a missing file is skipped and an invalid one is only logged.
        if (record.LicenseContent is null &&
            configuration?[LicenseFileKey] is { Length: > 0 } file && File.Exists(file))
        {
            // Only DomainException is caught; any other failure, such as reading the file, ends
            // LoadAsync with that exception.
            try
            {
                var content = await File.ReadAllTextAsync(file, cancellationToken);
                await InstallAsync(content, "installer", cancellationToken);
            }
            catch (DomainException exception)
            {
                // The installation works without a licence then.
                logger.LogWarning("The licence file {File} of the installation was not installed ({Reason})",
                    file, exception.Code);
            }
        }
    }

    /// <summary>
    /// Installs a signed licence: only one signed for this installation, whose signature was checked by
    /// the public key, can be put in the record. Returns the installed particulars.
    /// </summary>
    public async Task<LicenseData> InstallAsync(string content, string installedBy,
        CancellationToken cancellationToken = default)
    {
        // Checked before anything is written, so a refused licence leaves the row and the snapshot
        // unchanged.
        var license = Read(content, InstallationId);

        var now = clock.GetUtcNow();
        if (system != null)
        {
            await using var db = system.CreateContext();
            // SingleAsync throws if the row is missing, so LoadAsync must have created it first.
            var record = await db.Installation.SingleAsync(r => r.Id == 1, cancellationToken);
            // Stored trimmed, while the check above was made on the content as given.
            record.LicenseContent = content.Trim();
            record.LicenseInstalledAt = now;
            record.LicenseInstalledBy = installedBy;
            await db.SaveChangesAsync(cancellationToken);
        }

        // A new snapshot replaces the old one rather than changing it; the installation id is
        // carried over.
        _current = _current with
        {
            License = license,
            Error = null,
            InstalledAt = now,
            InstalledBy = installedBy
        };

        logger.LogInformation("Licence {LicenseId} for {Customer} installed by {User}",
            license.Id, license.CustomerName, installedBy);
        // Raised only after both the row and the snapshot hold the new licence.
        Changed?.Invoke();
        return license;
    }

    /// <summary>
    /// Signature ✓, this installation ✓ — it does not state the validity date: that is the express
    /// time (<see cref="LicenseTerms.StateOf"/>), whose breach starts the grace period instead of
    /// a failure.
    /// </summary>
    public LicenseData Read(string content, Guid installationId)
    {
        LicenseData license;
        try
        {
            // Null content is read as an empty string.
            license = LicenseFile.Read(content ?? "", trust.PublicKey);
        }
        catch (SignatureException exception)
        {
            // Every reason other than "signature" is reported as a format error.
            throw new DomainException(exception.Reason == "signature"
                ? "license_signature"
                : "license_format");
        }

        // The installation match is checked only once the signature has been accepted.
        if (license.InstallationId != installationId)
            throw new DomainException("license_other_installation", license.InstallationId.ToString());

        return license;
    }

    /// <summary>
    /// Takes the stored licence into account; a broken one is remembered (<see cref="Error"/>
    /// holds it) but does not block the start-up.
    /// </summary>
    private void Apply(InstallationRecord record)
    {
        LicenseData? license = null;
        string? error = null;

        // Empty content counts as no licence and records no error.
        if (!string.IsNullOrEmpty(record.LicenseContent))
        {
            try
            {
                license = Read(record.LicenseContent, record.InstallationId);
            }
            catch (DomainException exception)
            {
                error = exception.Code;
                logger.LogError("The stored licence is not valid ({Reason}); the installation works without a licence",
                    exception.Code);
            }
        }

        // The whole snapshot is replaced, so a broken stored licence also clears any licence held
        // before.
        _current = new Snapshot(record.InstallationId, license, error,
            record.LicenseInstalledAt, record.LicenseInstalledBy);
        Changed?.Invoke();
    }

    private sealed record Snapshot(
        Guid InstallationId,
        LicenseData? License,
        string? Error,
        DateTimeOffset? InstalledAt,
        string? InstalledBy);
}
