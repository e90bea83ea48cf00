using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Lists;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Forms;

/// <summary>
/// Materializes each plugin's <see cref="PluginCustomFieldRegistration">registered</see> custom
/// fields into the shared <c>custom_fields</c> table, where every consumer already reads them —
/// the create form, the entity's detail page, the portal. Nothing plugin-specific is hardcoded.
///
/// Expected to run once at startup, after the plugins' migrations and before any plugin endpoint
/// is invoked. Existing rows keep their labels and options, so values an admin renamed survive a
/// restart; a missing field is created exactly as the plugin declared it. A field another plugin
/// already owns under the same (entity, key) is left untouched; a type mismatch is reported.
/// </summary>
public sealed class CustomFieldProvisioner(
    CoreDbContext db,
    IEnumerable<PluginCustomFieldRegistration> registrations,
    IEnumerable<ExtensibleEntityRegistration> entities,
    LocalizationCatalog catalog,
    ListModelProvider lists,
    ILogger<CustomFieldProvisioner> logger)
{
    /// <summary>Creates missing fields; returns how many were added.</summary>
    public async Task<int> ProvisionAsync(CancellationToken cancellationToken = default)
    {
        // Keys compare ordinally, so a registration's EntityKey must match exactly, including
        // case.
        var entityKeys = entities.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        var created = 0;

        // Only the first registration per (entity, key) is processed. A second plugin declaring
        // the same pair is skipped without a log entry.
        foreach (var registration in registrations.DistinctBy(r => (r.EntityKey, r.Key)))
        {
            if (!entityKeys.Contains(registration.EntityKey))
            {
                // Catches a typo'd EntityKey at boot; the field would otherwise pass every test of
                // the plugin itself and silently never appear anywhere the admin looks.
                logger.LogWarning("Plugin {Plugin} registers custom field {Key} on unknown entity {Entity}",
                    registration.OwnerPlugin, registration.Key, registration.EntityKey);
                continue;
            }

            // SingleOrDefaultAsync throws if two rows share the same entity and key.
            var existing = await db.CustomFields.SingleOrDefaultAsync(
                f => f.EntityKey == registration.EntityKey && f.Key == registration.Key, cancellationToken);

            if (existing is not null)
            {
                if (existing.Type != registration.Type)
                {
                    logger.LogWarning(
                        "Custom field {Entity}.{Key} exists as {Existing}; plugin {Plugin} needs {Wanted}. The field is left unchanged.",
                        registration.EntityKey, registration.Key, existing.Type, registration.OwnerPlugin, registration.Type);
                    continue;
                }

                if (existing.OwnerPlugin is null)
                {
                    // First claim of a field that predates plugin ownership (or was left orphaned
                    // by a removed plugin). Mark it, and refresh the gating condition: it is
                    // derived state, not an admin setting, so a changed plugin version should take
                    // effect — whereas Labels/Options stay the admin's.
                    existing.OwnerPlugin = registration.OwnerPlugin;
                    // A field that was switched off becomes active again once a plugin claims it.
                    existing.IsActive = true;
                    existing.Condition = Condition(registration);
                    existing.Dictionary = registration.Dictionary;
                    await db.SaveChangesAsync(cancellationToken);
                }
                else if (existing.OwnerPlugin == registration.OwnerPlugin
                    && (existing.Condition != Condition(registration) || existing.Dictionary != registration.Dictionary))
                {
                    // The plugin changed what its field applies to, so derived state follows.
                    existing.Condition = Condition(registration);
                    existing.Dictionary = registration.Dictionary;
                    await db.SaveChangesAsync(cancellationToken);
                }
                // This is also reached when another plugin owns the field, which then stays
                // untouched.
                continue;
            }

            // Casting to int? makes MaxAsync return null instead of throwing when the entity has
            // no fields yet, so the first field gets Order 1. With orders 3 and 7 present, the new
            // field gets 8.
            var order = await db.CustomFields
                .Where(f => f.EntityKey == registration.EntityKey)
                .Select(f => (int?)f.Order)
                .MaxAsync(cancellationToken) ?? 0;

            db.CustomFields.Add(new CustomFieldDefinition
            {
                EntityKey = registration.EntityKey,
                Key = registration.Key,
                Type = registration.Type,
                Labels = JsonSerializer.Serialize(Labels(registration.LabelKey, registration.Key)),
                Required = registration.Required,
                IsActive = true,
                Options = JsonSerializer.Serialize(registration.Options.Select(Localize).ToList(), ApiJson.Options),
                Order = order + 1,
                OwnerPlugin = registration.OwnerPlugin,
                Condition = Condition(registration),
                Dictionary = registration.Dictionary,
            });
            try
            {
                await db.SaveChangesAsync(cancellationToken);
                created++;
            }
            catch (DbUpdateException ex) when (ex.InnerException is PostgresException
            {
                SqlState: PostgresErrorCodes.UniqueViolation
            })
            {
                // The field was created concurrently; drop the pending insert.
                db.ChangeTracker.Clear();
            }
        }

        // Only inserts refresh the cached list models. Condition or dictionary updates on existing
        // rows do not trigger it.
        if (created > 0)
        {
            lists.Invalidate();
            logger.LogInformation("Created {Count} custom field(s) registered by plugins", created);
        }

        return created;
    }

    /// <summary>
    /// The type a plugin wants a field at, where an existing definition disagrees; null when no
    /// registration disagrees with the definition.
    /// </summary>
    public static CustomFieldType? Conflict(IEnumerable<PluginCustomFieldRegistration> registrations,
        CustomFieldDefinition definition) => registrations
            .FirstOrDefault(r => r.EntityKey == definition.EntityKey && r.Key == definition.Key && r.Type != definition.Type)?
            .Type;

    /// <summary>
    /// Both sides of the change check go through this method with ApiJson.Options, so an unchanged
    /// condition always yields an identical string.
    /// </summary>
    private static string? Condition(PluginCustomFieldRegistration registration) => registration.AppliesWhen is { } condition
        ? JsonSerializer.Serialize(condition, ApiJson.Options)
        : null;

    // Every supported culture, with the fallback where the catalog has no value.
    private Dictionary<string, string> Labels(string labelKey, string fallback) => SupportedCultures.All.ToDictionary(
        l => l,
        l => catalog.Find(labelKey, CultureInfo.GetCultureInfo(l)) ?? fallback);

    /// <summary>
    /// Explicit labels win over a LabelKey. A LabelKey is resolved per culture, falling back to the
    /// option's Value. With neither, Labels stays null.
    /// </summary>
    private FormOptionDto Localize(FormOptionDto o) => o with
    {
        Labels = o.Labels ?? (o.LabelKey is { } key ? Labels(key, o.Value) : null),
    };
}
