/*
 * Reads, validates and stores per-plugin settings and their secrets, filtering registrations by
 * permission and, when an availability service is given, by plugin availability. Plain values are
 * kept as one JSON object per settings key, and the row version sent back by the client guards
 * concurrent saves. Secrets live in a separate table, protected with a data protector, and callers
 * only see whether each one is set. The permission-checked methods go through Registration, while
 * SetAsync and the plain GetAsync look registrations up without any permission set. On a test
 * database, the registration's fixed test values override stored and submitted values and are
 * reported as locked fields.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Settings;

/// <summary>
/// The single editor for plugin settings. Values are stored as one JSON object per plugin, secrets in
/// their own table, protected with the ASP.NET Core Data Protection stack.
/// </summary>
public sealed class PluginSettingsService(
    IEnumerable<PluginSettingsRegistration> registrations, CoreDbContext db,
    IDataProtectionProvider protection, ICurrentUser user, IStringLocalizer localizer,
    TimeProvider clock, ILogger<PluginSettingsService> logger,
    PluginAvailability? availability = null, ICurrentDatabase? database = null) : IPluginSettings, IPluginSecrets, IPluginSecretsWriter
{
    /// <summary>
    /// A protector is created on each access; the purpose string must not change, because values
    /// protected under one purpose cannot be unprotected under another.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("PrileNix.PluginSecrets");
    /// <summary>
    /// Applied to each plain field value after trimming.
    /// </summary>
    private const int MaxTextLength = 500;
    /// <summary>
    /// Checked against the trimmed value in SaveSecretAsync.
    /// </summary>
    public const int MaxSecretLength = 20_000;

    public async Task<IReadOnlyList<PluginSettingsSummaryDto>> ListAsync(
        IReadOnlySet<string> permissions, CancellationToken cancellationToken)
    {
        // Registrations keep their enumeration order, and a null availability lets every permitted
        // one through.
        var allowed = registrations.Where(r => Allowed(r, permissions) && (availability?.IsAvailable(r) ?? true)).ToList();
        var keys = allowed.Select(r => r.Key).ToList();

        // One query loads the stored rows for all allowed keys; a registration without a row is
        // listed with null update time and user.
        var stored = await db.PluginSettings.AsNoTracking().Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, cancellationToken);

        return allowed.Select(r => stored.TryGetValue(r.Key, out var s)
            ? new PluginSettingsSummaryDto(r.Key, r.TitleKey, s.UpdatedAt, s.UpdatedBy)
            : new PluginSettingsSummaryDto(r.Key, r.TitleKey, null, null)).ToList();
    }

    public async Task<PluginSettingsDto> GetAsync(string key, IReadOnlySet<string> permissions, CancellationToken cancellationToken)
    {
        var registration = Registration(key, permissions);
        var entry = await db.PluginSettings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == key, cancellationToken);
        return await DtoAsync(registration, entry, cancellationToken);
    }

    public async Task<PluginSettingsDto> SaveSecretAsync(
        string key, string secretKey, string? value, IReadOnlySet<string> permissions, CancellationToken cancellationToken)
    {
        var registration = Registration(key, permissions);
        var secret = registration.Secrets.FirstOrDefault(s => s.Key == secretKey)
            ?? throw new NotFoundException("PluginSecret", secretKey);
        // Trimming happens before the length check, so surrounding whitespace does not count
        // toward the limit. A whitespace-only value becomes empty, and StoreAsync then deletes the
        // secret.
        value = value?.Trim();
        if (value?.Length > MaxSecretLength)
        {
            throw new DomainException("plugin_settings_invalid", localizer[secret.LabelKey].Value);
        }

        await StoreAsync(key, secretKey, value, cancellationToken);
        // The settings row is read again so the returned DTO pairs the new secret status with the
        // current plain values.
        var entry = await db.PluginSettings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == key, cancellationToken);
        return await DtoAsync(registration, entry, cancellationToken);
    }

    /// Saves a secret of a known setting by the keys it is registered under (`SettingsKey` + `SecretKey`).
    public async Task SetAsync(string settingsKey, string secretKey, string? value,
        CancellationToken cancellationToken = default)
    {
        // Only the registration and its declared secret are checked here; there is no permission
        // set and no length limit.
        var registration = registrations.FirstOrDefault(r => r.Key == settingsKey)
            ?? throw new NotFoundException("PluginSettings", settingsKey);
        if (registration.Secrets.All(s => s.Key != secretKey))
        {
            throw new NotFoundException("PluginSecret", secretKey);
        }
        await StoreAsync(settingsKey, secretKey, value?.Trim(), cancellationToken);
    }

    private async Task StoreAsync(string key, string secretKey, string? value, CancellationToken cancellationToken)
    {
        // A null or empty value removes any stored secret, or does nothing when none is stored.
        // Any other value is protected and inserted or updated with a timestamp and user name,
        // falling back to "system". Changes are saved at once.
        var entry = await db.PluginSecrets.SingleOrDefaultAsync(
            s => s.SettingsKey == key && s.SecretKey == secretKey, cancellationToken);
        if (string.IsNullOrEmpty(value))
        {
            if (entry is not null)
            {
                db.PluginSecrets.Remove(entry);
            }
        }
        else
        {
            if (entry is null)
            {
                // The empty ProtectedValue is overwritten a line later, before saving.
                entry = new PluginSecretEntry { SettingsKey = key, SecretKey = secretKey, ProtectedValue = "" };
                db.PluginSecrets.Add(entry);
            }
            entry.ProtectedValue = Protector.Protect(value);
            entry.UpdatedAt = clock.GetUtcNow();
            entry.UpdatedBy = user.UserName ?? "system";
        }
        await db.SaveChangesAsync(cancellationToken);
    }

    async Task<string?> IPluginSecrets.GetAsync(
        string settingsKey, string secretKey, CancellationToken cancellationToken)
    {
        var protectedValue = await db.PluginSecrets.AsNoTracking()
            .Where(s => s.SettingsKey == settingsKey && s.SecretKey == secretKey)
            .Select(s => s.ProtectedValue).SingleOrDefaultAsync(cancellationToken);
        // A missing row and an empty stored value both read as not set.
        if (string.IsNullOrEmpty(protectedValue))
        {
            return null;
        }
        try
        {
            // A value that cannot be unprotected is logged and returned as null, so callers treat
            // it as not set instead of failing.
            return Protector.Unprotect(protectedValue);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            logger.LogWarning(ex,
                "The secret {Secret} of {Settings} cannot be decrypted; enter it again in the plugin settings.",
                secretKey, settingsKey);
            return null;
        }
    }

    public async Task<PluginSettingsDto> SaveAsync(
        string key, SavePluginSettingsRequest request, IReadOnlySet<string> permissions, CancellationToken cancellationToken)
    {
        var registration = Registration(key, permissions);
        // Missing request values count as an empty dictionary. Fixed test values are merged in
        // before Check, so they pass through the same validation. Only the fields the registration
        // declares come out of Check, so unknown request keys are dropped.
        var current = Check(registration, Fixed(registration, request.Values ?? new Dictionary<string, string>()));

        var entry = await db.PluginSettings.SingleOrDefaultAsync(s => s.Key == key, cancellationToken);
        if (entry is null)
        {
            // Version 0 means the client saw no stored row; any other version for a missing row is
            // reported as a concurrency conflict.
            if (request.Version != 0)
            {
                throw new DbUpdateConcurrencyException("plugin settings were removed");
            }
            entry = new PluginSettingsEntry { Key = key, Values = "{}" };
            db.PluginSettings.Add(entry);
        }
        else
        {
            // The client's version becomes the original value of RowVersion, so a concurrency
            // check on that property compares against the version the client last read.
            db.Entry(entry).Property(e => e.RowVersion).OriginalValue = request.Version;
        }

        // The stored JSON holds the validated, trimmed values without normalization and, on a test
        // database, also holds the fixed test values.
        entry.Values = JsonSerializer.Serialize(current, ApiJson.Options);
        entry.UpdatedAt = clock.GetUtcNow();
        // Unlike secrets, there is no fallback, so UpdatedBy stays null when no user name is
        // known.
        entry.UpdatedBy = user.UserName;
        await db.SaveChangesAsync(cancellationToken);
        return await DtoAsync(registration, entry, cancellationToken);
    }

    /// <summary>
    /// Has no permission check and returns normalized stored values with any test-database
    /// overrides applied.
    /// </summary>
    public async Task<PluginSettingsValues> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var registration = registrations.FirstOrDefault(r => r.Key == key)
            ?? throw new NotFoundException("PluginSettings", key);
        var entry = await db.PluginSettings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == key, cancellationToken);
        return new PluginSettingsValues(Values(registration, entry));
    }

    private PluginSettingsRegistration Registration(string key, IReadOnlySet<string> permissions)
    {
        var registration = registrations.FirstOrDefault(r => r.Key == key)
            ?? throw new NotFoundException("PluginSettings", key);
        if (!Allowed(registration, permissions))
        {
            throw new ForbiddenException();
        }
        return registration;
    }

    /// <summary>
    /// Registrations without their own permission require core.plugins.settings.
    /// </summary>
    private static bool Allowed(PluginSettingsRegistration registration, IReadOnlySet<string> permissions)
        => permissions.Contains(registration.Permission ?? "core.plugins.settings");

    /// Validates set values, limits ranges on previously valid parameters and runs the rules; nothing is
    /// stored, so an invalid change can never slip in.
    private Dictionary<string, string> Check(PluginSettingsRegistration registration, IReadOnlyDictionary<string, string> given)
    {
        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in registration.Fields)
        {
            given.TryGetValue(field.Key, out var value);
            // Blank values are skipped, so clearing a field removes it from the saved object and
            // runs no validation on it.
            if (string.IsNullOrEmpty(value = value?.Trim()))
            {
                continue;
            }
            if (!PrileNix.Contracts.Settings.ParameterValues.IsValid(field, value) || value.Length > MaxTextLength)
            {
                throw new DomainException("plugin_settings_invalid", localizer[field.LabelKey].Value);
            }
            // A null bound leaves that side open because the lifted comparison is false. For
            // example, with Min 1 and Max null, the value 0 fails 0 < 1 and throws, while 5
            // passes. The error message gets decimal.MinValue or MaxValue in place of an open
            // bound.
            if (registration.Ranges.TryGetValue(field.Key, out var range)
                && (new PluginSettingsValues(new Dictionary<string, string> { [field.Key] = value }).Number(field.Key)
                    is var number) && (number < range.Min || number > range.Max))
            {
                throw new DomainException("plugin_settings_range",
                    localizer[field.LabelKey].Value, range.Min ?? decimal.MinValue, range.Max ?? decimal.MaxValue);
            }
            validated[field.Key] = value;
        }

        // Rules run on the values after ParameterValues.Normalize, but the unnormalized validated
        // dictionary is what gets returned. The first rule that returns a message aborts the save
        // with that message.
        var values = new PluginSettingsValues(ParameterValues.Normalize(registration.Fields, validated));
        foreach (var rule in registration.Rules)
        {
            if (rule(values) is { } message)
            {
                throw new DomainException(message);
            }
        }
        return validated;
    }

    private Dictionary<string, string> Values(PluginSettingsRegistration registration, PluginSettingsEntry? entry)
    {
        // A missing row passes null to Normalize, and the fixed test values are applied last so
        // they always win.
        var stored = entry is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(entry.Values, ApiJson.Options);
        return Fixed(registration, ParameterValues.Normalize(registration.Fields, stored));
    }

    /// Test databases are addressed by fixed values that always win over anything stored.
    private Dictionary<string, string> Fixed(PluginSettingsRegistration registration, IReadOnlyDictionary<string, string> values)
    {
        // The input is copied into a new dictionary with ordinal keys and is left unchanged.
        var result = new Dictionary<string, string>(values, StringComparer.Ordinal);
        if (database is { IsTest: true })
        {
            foreach (var (key, fixedValue) in registration.TestDatabaseValues)
            {
                result[key] = fixedValue;
            }
        }
        return result;
    }

    private IReadOnlyList<string> Locked(PluginSettingsRegistration registration)
    {
        // Names the fields that Fixed overrides on a test database; the list is empty on any other
        // database.
        if (database is not { IsTest: true })
        {
            return new List<string>();
        }
        return [.. registration.TestDatabaseValues.Keys];
    }

    private async Task<PluginSettingsDto> DtoAsync(
        PluginSettingsRegistration registration, PluginSettingsEntry? entry, CancellationToken cancellationToken)
    {
        // Each secret is reported only as present or absent, with its update info, and protected
        // values are not put into the DTO. A settings object with no stored row reports version 0,
        // which matches the check in SaveAsync.
        var secrets = await db.PluginSecrets.AsNoTracking().Where(s => s.SettingsKey == registration.Key)
            .ToDictionaryAsync(s => s.SecretKey, cancellationToken);

        return new PluginSettingsDto(
            registration.Key,
            registration.TitleKey,
            registration.Fields,
            Values(registration, entry),
            registration.Secrets.Select(s => secrets.TryGetValue(s.Key, out var stored)
                ? new SecretStatusDto(s.Key, s.LabelKey, true, stored.UpdatedAt, stored.UpdatedBy) { FileTypes = s.FileTypes }
                : new SecretStatusDto(s.Key, s.LabelKey, false) { FileTypes = s.FileTypes }).ToList(),
            entry?.RowVersion ?? 0,
            entry?.UpdatedAt,
            entry?.UpdatedBy)

            { LockedFields = Locked(registration) };
    }
}
