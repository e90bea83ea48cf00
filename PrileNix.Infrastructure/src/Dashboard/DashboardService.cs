/*
 * Manages admin-defined dashboards stored in the database and assembles the set a given user sees.
 * The constructor builds a key-indexed widget table, and every read and write normalizes layouts
 * against it through DashboardComposer. Writes pass through ApplyAsync for validation before
 * SaveChanges, and layouts are stored as JSON that Read turns back into objects. When no stored
 * dashboard matches a user, the unsaved factory composition is shown, and shortcut widgets
 * pointing to disabled document types are removed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Dashboard;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Dashboard;

/// <summary>Widget registrationok, dashboardok kezelése, a felhasználó saját dashboardjainak összeállítása.</summary>
public sealed class DashboardService
{
    private readonly CoreDbContext _db;
    private readonly IUserDirectory _directory;
    private readonly TimeProvider _clock;
    private readonly IDocumentTypeAvailability? _documentTypes;
    /// <summary>
    /// Widget table keyed by ordinal widget key; it defines which widgets normalization and
    /// composition recognise.
    /// </summary>
    private readonly Dictionary<string, DashboardWidgetRegistration> _widgets;

    public DashboardService(
        IEnumerable<DashboardWidgetRegistration> registrations,
        CoreDbContext db,
        IUserDirectory directory,
        TimeProvider clock,
        PluginAvailability? availability = null,
        IDocumentTypeAvailability? documentTypes = null)
    {
        _db = db;
        _directory = directory;
        _clock = clock;
        _documentTypes = documentTypes;
        // A null availability keeps every registration. DistinctBy keeps the first registration
        // per key, so two registrations keyed "a" leave one entry and ToDictionary does not throw
        // on a duplicate key.
        _widgets = registrations
            .Where(w => availability?.IsAvailable(w) ?? true)
            .DistinctBy(w => w.Key, StringComparer.Ordinal)
            .ToDictionary(w => w.Key, StringComparer.Ordinal);
    }

    /// <summary>Az elérhető widgetek, kulcsrendben.</summary>
    public IReadOnlyList<DashboardWidgetDto> Widgets => _widgets.Values
        .OrderBy(w => w.Key, StringComparer.Ordinal)
        .Select(w => w.ToDto())
        .ToList();

    /// <summary>A felhasználó csoportjai szerint látható dashboardok. Ha egy sem, a gyári
    /// összeállítás – nem mentett, csak megjelenített.</summary>
    public async Task<UserDashboardsDto> GetForUserAsync(Guid userId, IReadOnlySet<string> permissions, string factoryName,
        CancellationToken cancellationToken)
    {
        // Only the ids are needed; the list is used in the query's Contains filter below.
        var groupIds = (await _directory.GetGroupsOfUserAsync(userId, cancellationToken)).Select(g => g.Id).ToList();

        // A dashboard is visible if it is for everyone or shares at least one group with the user.
        // Groups are only used in the filter, so they are not loaded.
        var entries = await _db.Dashboards.AsNoTracking()
            .Where(d => d.ForEveryone || d.Groups.Any(g => groupIds.Contains(g.GroupId)))
            .OrderBy(d => d.Order)
            .ThenBy(d => d.Name)
            .ToListAsync(cancellationToken);

        // Each stored layout is read, normalized against the current widget table, then filtered
        // by the user's permissions.
        var dashboards = entries
            .Select(e => new UserDashboardItem(e.Id, e.Name,
                DashboardComposer.ForUser(Normalize(Read(e)), _widgets, permissions)))
            .ToList();

        if (dashboards.Count == 0)
        {
            // A null id marks the factory composition, which has no stored row.
            dashboards.Add(new UserDashboardItem(null, factoryName,
                DashboardComposer.ForUser(DashboardComposer.Factory(_widgets.Values), _widgets, permissions)));
        }

        // A kikapcsolt dokumentumtípusra mutató rövidítéses widgetek kimaradnak.
        if (_documentTypes is not null && _widgets.Values.Any(w => w.Shortcut?.DocumentType is not null))
        {
            // Queried only when some widget has a document-type shortcut, so the lookup is skipped
            // otherwise.
            var disabled = await _documentTypes.DisabledAsync(cancellationToken);
            foreach (var dashboard in dashboards)
            {
                // Items whose widget key is not in the table are not matched here and are kept.
                dashboard.Layout.Items.RemoveAll(i => _widgets.TryGetValue(i.Widget, out var w)
                    && w.Shortcut?.DocumentType is { } type && disabled.Contains(type));
            }
        }

        // The second list holds every widget the user's permissions allow, in key order, whether
        // or not it is placed on a dashboard.
        return new UserDashboardsDto(dashboards,
            _widgets.Values.Where(w => DashboardComposer.Allowed(w, permissions)).OrderBy(w => w.Key, StringComparer.Ordinal).Select(w => w.ToDto()).ToList());
    }

    /// <summary>Admin-nézet: minden dashboard a szerkesztési listával.</summary>
    public async Task<DashboardAdminDto> GetAdminAsync(CancellationToken cancellationToken)
    {
        // Groups are included because ToDto reads each entry's group ids.
        var entries = await _db.Dashboards.AsNoTracking().Include(d => d.Groups)
            .OrderBy(d => d.Order).ThenBy(d => d.Name)
            .ToListAsync(cancellationToken);

        var groups = await _directory.GetGroupsAsync(cancellationToken);

        return new DashboardAdminDto(Widgets, DashboardComposer.Factory(_widgets.Values),
            entries.Select(ToDto).ToList(),
            groups.Select(g => new DashboardGroupDto(g.Id, g.Name, g.Priority)).ToList());
    }

    public async Task<DashboardDto> CreateAsync(SaveDashboardRequest request, Guid userId, CancellationToken cancellationToken)
    {
        // Creation is refused once 50 dashboards exist in total; the limit is passed with the
        // error code.
        if (await _db.Dashboards.CountAsync(cancellationToken) >= 50)
        {
            throw new DomainException("dashboard_limit", 50);
        }

        // Empty placeholders are overwritten by ApplyAsync, which throws on invalid input before
        // the entry is added to the context.
        var entry = new DashboardEntry { Name = "", Layout = "" };
        await ApplyAsync(entry, request, userId, cancellationToken);
        _db.Dashboards.Add(entry);
        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(entry);
    }

    public async Task<DashboardDto> UpdateAsync(Guid id, SaveDashboardRequest request, Guid userId, CancellationToken cancellationToken)
    {
        // Loaded tracked and with Groups so ApplyAsync's group changes are written by SaveChanges.
        var entry = await _db.Dashboards.Include(d => d.Groups).SingleOrDefaultAsync(d => d.Id == id, cancellationToken)
            ?? throw new NotFoundException("Dashboard", id);
        await ApplyAsync(entry, request, userId, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(entry);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        // Runs as a direct database delete without loading the row; zero affected rows means the
        // id did not exist.
        if (await _db.Dashboards.Where(d => d.Id == id).ExecuteDeleteAsync(cancellationToken) == 0)
        {
            throw new NotFoundException("Dashboard", id);
        }
    }

    /// <summary>Importált összeállítás érvényesítése – nem ment.</summary>
    public DashboardImportResponse Import(DashboardExport export)
    {
        // A null layout makes the lifted comparison false, so it passes here and is then rejected
        // as an empty import.
        if (export.Version > 1 || export.Layout?.Version > 1)
        {
            throw new DomainException("dashboard_unsupported_version", export.Version);
        }
        // Unlike the private Normalize, the warnings are kept and returned to the caller.
        var (layout, warnings) = DashboardComposer.Normalize(_widgets,
            export.Layout ?? throw new DomainException("dashboard_empty_import"));
        return new DashboardImportResponse(layout, warnings);
    }

    private async Task ApplyAsync(DashboardEntry entry, SaveDashboardRequest request, Guid userId, CancellationToken cancellationToken)
    {
        // A null name becomes empty; a whitespace-only name trims to length 0 and is rejected, as
        // is one of 101 characters.
        var name = request.Name?.Trim() ?? "";
        if (name.Length is 0 or > 100)
        {
            throw new DomainException("dashboard_name_required", 100);
        }
        // Excluding the entry's own id lets an update keep its current name.
        if (await _db.Dashboards.AnyAsync(d => d.Name == name && d.Id != entry.Id, cancellationToken))
        {
            throw new DomainException("dashboard_name_taken", name);
        }

        // Duplicates are removed so the count comparison holds: [g1, g1] becomes one id, and the
        // query must find exactly one group.
        var groupIds = (request.GroupIds ?? []).Distinct().ToList();
        if (groupIds.Count > 0 && await _db.UserGroups.CountAsync(g => groupIds.Contains(g.Id), cancellationToken) != groupIds.Count)
        {
            throw new NotFoundException(nameof(UserGroup), string.Join(", ", groupIds));
        }
        // A dashboard must target everyone or at least one group.
        if (!request.ForEveryone && groupIds.Count == 0)
        {
            throw new DomainException("dashboard_audience_required");
        }

        entry.Name = name;
        entry.ForEveryone = request.ForEveryone;
        entry.Order = request.Order;
        entry.Layout = JsonSerializer.Serialize(Normalize(request.Layout ?? new DashboardLayout()), ApiJson.Options);

        // Rows for groups no longer requested are removed and only missing ones added, so existing
        // rows stay untouched.
        entry.Groups.RemoveAll(g => !groupIds.Contains(g.GroupId));
        entry.Groups.AddRange(groupIds.Where(id => entry.Groups.All(g => g.GroupId != id))
            .Select(id => new DashboardGroupEntry { DashboardId = entry.Id, GroupId = id }));

        entry.UpdatedAt = _clock.GetUtcNow();
        entry.UpdatedBy = userId;
    }

    private DashboardDto ToDto(DashboardEntry entry) => new(
        entry.Id, entry.Name, entry.ForEveryone,
        entry.Groups.Select(g => g.GroupId).ToList(), entry.Order, Normalize(Read(entry)));

    private DashboardLayout Normalize(DashboardLayout layout) => DashboardComposer.Normalize(_widgets, layout).Layout;

    /// <summary>
    /// Malformed JSON or a JSON null yields an empty layout, so one bad row does not fail a whole
    /// listing.
    /// </summary>
    private static DashboardLayout Read(DashboardEntry entry)
    {
        try
        {
            return JsonSerializer.Deserialize<DashboardLayout>(entry.Layout, ApiJson.Options) ?? new DashboardLayout();
        }
        catch (JsonException)
        {
            return new DashboardLayout();
        }
    }
}
