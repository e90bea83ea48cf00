/*
 * Serves the generic list endpoints: it resolves a list definition from the model, hides lists
 * whose registration is unavailable, runs Postgres queries for list rows and manages stored column
 * layouts. Each public method resolves the list through GetList, so availability and permission
 * checks happen before any query or layout work. QueryAsync builds SQL through QueryBuilder with
 * the filters from ScopesAsync, then runs a count and a select on the session's connection. Layout
 * reads and writes go through the EF context, and SaveAsync runs a layout through Check before
 * storing it as JSON.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PrileNix.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;
using Npgsql;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Infrastructure.Lists;

/// <summary>Orchestration of the generic <c>/api/lists</c> contract.</summary>
public sealed class ListService
{
    private readonly IServiceProvider _services;

    private readonly ListModelProvider _models;

    private readonly DbSession _session;

    private readonly CoreDbContext _db;

    private readonly TimeProvider _clock;

    private readonly IEnumerable<ListRegistration>? _lists;

    private readonly Plugins.PluginAvailability? _availability;

    private readonly IEnumerable<ITablePrintEngine>? _tableEngines;

    private readonly IBusinessCalendar? _calendar;

    private readonly IEnumerable<IListScope>? _scopes;

    /// <summary>
    /// Default timeout in seconds, applied to both the count and the select command of a query.
    /// </summary>
    const int CommandTimeoutSeconds = 30;

    public ListService(IServiceProvider services, ListModelProvider models, DbSession session, CoreDbContext db, TimeProvider clock, IEnumerable<ListRegistration>? lists = null, Plugins.PluginAvailability? availability = null, IEnumerable<ITablePrintEngine>? tableEngines = null, IBusinessCalendar? calendar = null, IEnumerable<IListScope>? scopes = null)
    {
        _services = services;
        _models = models;
        _session = session;
        _db = db;
        _clock = clock;
        _lists = lists;
        _availability = availability;
        _tableEngines = tableEngines;
        _calendar = calendar;
        _scopes = scopes;
    }

    /// <summary>
    /// Fetched from the provider on every access, so methods that need it several times keep it in
    /// a local.
    /// </summary>
    internal ListModel Model => _models.Get(_services);

    /// <summary>
    /// A period resolver is passed only when a business calendar is registered. It resolves a rule
    /// against the calendar's today and returns UTC instants from the start of From to the start of
    /// the day after To, so the To day is fully included. For example, a range from the 1st to the
    /// 3rd gives the start of the 1st up to the start of the 4th.
    /// </summary>
    internal ListQueryBuilder QueryBuilder() => new(Model, _calendar is null ? null : (string rule) =>
    {
        var range = Periods.Resolve(rule, _calendar.Today);
        return (_calendar.StartOf(range.From).ToUniversalTime(), _calendar.StartOf(range.To.AddDays(1)).ToUniversalTime());
    }, _calendar?.TimeZoneId);

    /// <summary>Unavailable lists react like unknown keys.</summary>
    internal ListDefinitionModel GetList(ListModel model, string key, IReadOnlySet<string> permissions)
    {
        // Without an availability service every list counts as available; a key with no
        // registration also falls through to the model, which then handles unknown keys and
        // permissions.
        if (_availability is not null)
        {
            var registration = _lists?.FirstOrDefault(l => l.Key == key);
            if (registration is not null && !_availability.IsAvailable(registration))
            {
                throw new NotFoundException("List", key);
            }
        }

        return model.GetList(key, permissions);
    }

    /// <summary>
    /// Asks every registered scope for a filter on the list key, in registration order, and keeps
    /// only the non-null ones; with no scopes the result is empty.
    /// </summary>
    internal async Task<IReadOnlyList<ListScopeFilter>> ScopesAsync(string key, System.Threading.CancellationToken cancellationToken)
    {
        var filters = new List<ListScopeFilter>();
        foreach (var scope in _scopes ?? Array.Empty<IListScope>())
        {
            var filter = await scope.FilterAsync(key, cancellationToken);
            if (filter is not null)
            {
                filters.Add(filter);
            }
        }

        return filters;
    }

    public ListSchemaDto GetSchema(string key, ListUser user)
    {
        var list = GetList(Model, key, user.Permissions);
        return Model.BuildSchema(list, user.Permissions);
    }

    public async Task<ListQueryResponse> QueryAsync(string key, ListQueryRequest request, ListUser user, CancellationToken cancellationToken)
    {
        var model = Model;
        var list = GetList(model, key, user.Permissions);
        // The scopes receive the Key of the resolved definition rather than the caller's raw key.
        var query = QueryBuilder().Build(list, request, user.Permissions, null, await ScopesAsync(list.Key, cancellationToken));
        var connection = (NpgsqlConnection)_session.Connection;
        // The connection belongs to the session: it is opened here only if it was not open, and
        // closed in finally only in that case, so a connection someone else opened stays open.
        var opened = connection.State != ConnectionState.Open;
        if (opened)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            // The count and the select share the same positional parameters; the total comes from
            // the count query alone.
            await using var count = Command(connection, query.CountSql, query.Parameters, CommandTimeoutSeconds);
            var rawTotal = await count.ExecuteScalarAsync(cancellationToken);
            var total = Convert.ToInt64(rawTotal, CultureInfo.InvariantCulture);
            var rows = new List<IReadOnlyDictionary<string, object?>>();
            await using var select = Command(connection, query.Sql, query.Parameters, CommandTimeoutSeconds);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Ordinal 0 of the select is the row id, stored under "$id"; query column i is
                // read from ordinal i + 1, so query.Columns must match the select's column order.
                var row = new Dictionary<string, object?>(query.Columns.Count + 1, StringComparer.Ordinal)
                {
                    ["$id"] = reader.GetValue(0)
                };
                for (var i = 0; i < query.Columns.Count; i++)
                {
                    row[query.Columns[i].Path] = reader.IsDBNull(i + 1) ? null : reader.GetValue(i + 1);
                }

                // See/Edit link paths are backend-computed from the route and the returned id.
                foreach (var link in query.Links)
                {
                    // Only a Guid at the link's id path produces a link, so a null or otherwise
                    // typed id leaves that link key out of the row. For example, a route
                    // "/items/{id}" becomes "/items/" followed by the id's text.
                    rawTotal = row.GetValueOrDefault(link.IdPath);
                    if (rawTotal is Guid id)
                    {
                        row[ListQueryResponse.LinkKey(link.Path)] = link.Route.Replace("{id}", id.ToString(), StringComparison.Ordinal);
                    }
                }

                rows.Add(row);
            }

            return new ListQueryResponse(total, rows);
        }
        finally
        {
            if (opened)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>Resolved layout: the caller's own stored variant, else the Company-wide variant, else the
    /// list's Factory layout. Stored variants are normalized against the current list and dropped when
    /// nothing of them remains.</summary>
    public async Task<ListLayoutsResponse> GetLayoutsAsync(string key, ListUser user, CancellationToken cancellationToken)
    {
        var model = Model;
        var list = GetList(model, key, user.Permissions);
        // One query loads both the Company row, which has no user, and the caller's own row for
        // this list.
        var stored = await _db.ListLayouts.AsNoTracking().Where(l => l.ListKey == list.Key && (l.UserId == null || l.UserId == user.UserId)).ToListAsync(cancellationToken);

        // Returns null for a missing entry, JSON that deserializes to null, or a layout whose
        // columns all disappear in normalization, so such a variant falls back to the next source.
        ListLayout? Stored(ListLayoutEntry? entry)
        {
            if (entry is null)
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<ListLayout>(entry.Layout, ApiJson.Options);
            if (parsed is null)
            {
                return null;
            }

            var normalized = model.Normalize(list, parsed, user.Permissions).Item1;
            return normalized.Columns.Count > 0 ? normalized : null;
        }

        // The factory layout is normalized with the caller's permissions as well, so it is
        // filtered the same way as stored variants.
        var factory = model.Normalize(list, list.Factory, user.Permissions).Item1;
        var company = Stored(stored.FirstOrDefault(l => !l.UserId.HasValue));
        // A user who cannot customize never gets a personal layout, even when one is stored.
        var personal = user.CanCustomize ? Stored(stored.FirstOrDefault(l => l.UserId == user.UserId)) : null;

        ListLayout effective;
        ListLayoutSource source;
        if (personal is not null)
        {
            effective = personal;
            source = ListLayoutSource.Personal;
        }
        else if (company is not null)
        {
            effective = company;
            source = ListLayoutSource.Company;
        }
        else
        {
            effective = factory;
            source = ListLayoutSource.Factory;
        }

        // Export formats: none without export permission, only Csv and Xlsx when no table print
        // engine is available, otherwise every enum value.
        return new ListLayoutsResponse(effective, source, factory, company, personal, user.CanCustomize, user.CanSetCompany)
        {
            CanFormat = user.CanCustomize && user.CanFormat,
            CanFormatCompany = user.CanSetCompany && user.CanFormatCompany,
            ExportFormats = !user.CanExport
                ? Array.Empty<ListExportFormat>()
                : TableEngine() is null
                    ? new[] { ListExportFormat.Csv, ListExportFormat.Xlsx }
                    : Enum.GetValues<ListExportFormat>()
        };
    }

    /// <summary>Interactive code for the layout editor, mirrored from server validation.</summary>
    public ListLayoutCheckResponse Check(string key, ListLayout layout, ListUser user)
    {
        var list = GetList(Model, key, user.Permissions);
        // Versions above 1 are rejected; a null ListKey is reported as an empty string when it
        // fails the case-insensitive comparison.
        if (layout.Version > 1)
        {
            throw new DomainException("list_layout_unsupported_version", layout.Version);
        }

        if (!string.Equals(layout.ListKey, list.Key, StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("list_layout_other_list", layout.ListKey ?? string.Empty);
        }

        var (normalized, issues) = Model.Normalize(list, layout, user.Permissions);
        return new ListLayoutCheckResponse(normalized, issues);
    }

    /// <summary>Saves a normalized layout: Personal (the caller's) or, with <c>company</c>, the Company-wide one.</summary>
    public async Task<ListLayout> SaveAsync(string key, ListLayout layout, bool company, ListUser user, CancellationToken cancellationToken)
    {
        // The company flag chooses the permission: CanSetCompany for the Company row, CanCustomize
        // for the Personal one.
        if (company ? !user.CanSetCompany : !user.CanCustomize)
        {
            throw new ForbiddenException();
        }

        // The route key overwrites the layout's own ListKey, so the other-list check in Check
        // passes for it.
        var normalized = Check(key, layout with { ListKey = key }, user).Layout;
        if (normalized.Columns.Count == 0)
        {
            throw new DomainException("list_layout_empty");
        }

        // Stored rows use the key spelling from the model's definition.
        var listKey = Model.Lists[key].Key;
        Guid? owner = company ? null : user.UserId;
        // A null owner selects the Company row; SingleOrDefault expects at most one row per list
        // and owner.
        var entry = await _db.ListLayouts.SingleOrDefaultAsync(l => l.ListKey == listKey && l.UserId == owner, cancellationToken);
        if (entry is null)
        {
            entry = new ListLayoutEntry { ListKey = listKey, UserId = owner, Layout = string.Empty };
            _db.ListLayouts.Add(entry);
        }

        // Saving a column/sorting refresh must not silently reset rules the caller was never allowed to touch.
        if (!(company ? user.CanFormatCompany : user.CanFormat))
        {
            // A new entry has an empty Layout, so kept is null and Rules become null. For example,
            // a personal save without CanFormat keeps the Rules of the stored personal layout,
            // whatever the request sent.
            var kept = entry.Layout.Length > 0 ? JsonSerializer.Deserialize<ListLayout>(entry.Layout, ApiJson.Options) : null;
            normalized = normalized with { Rules = kept?.Rules };
        }

        entry.Layout = JsonSerializer.Serialize(normalized, ApiJson.Options);
        // The timestamp comes from the injected TimeProvider.
        entry.UpdatedAt = _clock.GetUtcNow();
        entry.UpdatedBy = user.UserId;
        await _db.SaveChangesAsync(cancellationToken);
        return normalized;
    }

    /// <summary>Deletes the caller's Personal layout, or the Company-wide one with <c>company</c>.</summary>
    public async Task DeleteAsync(string key, bool company, ListUser user, CancellationToken cancellationToken)
    {
        if (company ? !user.CanSetCompany : !user.CanCustomize)
        {
            throw new ForbiddenException();
        }

        var listKey = GetList(Model, key, user.Permissions).Key;
        Guid? owner = company ? null : user.UserId;
        // ExecuteDeleteAsync deletes in the database without loading the entity; deleting a layout
        // that does not exist is no error.
        await _db.ListLayouts.Where(l => l.ListKey == listKey && l.UserId == owner).ExecuteDeleteAsync(cancellationToken);
    }

    internal ITablePrintEngine? TableEngine()
    {
        if (_tableEngines is null)
        {
            return null;
        }

        // Takes the first engine whose type is available; with no availability service the first
        // engine wins, and null is returned when none qualifies.
        return _tableEngines.FirstOrDefault(e => _availability?.IsTypeAvailable(e.GetType()) ?? true);
    }

    internal IReadOnlyList<KeyValuePair<string, string>> Available(IReadOnlySet<string> permissions)
    {
        var model = Model;
        // A list is offered when GetList succeeds for these permissions; NotFound and Forbidden
        // exclude it, and any other exception propagates. Each result pairs the list key with its
        // title key.
        return model.Lists.Values.Where(l =>
        {
            try
            {
                return GetList(model, l.Key, permissions) is not null;
            }
            catch (Exception ex) when (ex is NotFoundException || ex is ForbiddenException)
            {
                return false;
            }
        }).Select(l => KeyValuePair.Create(l.Key, l.TitleKey))
            .ToList();
    }

    /// <summary>
    /// Parameters are named p0, p1, ... by position, so the SQL text must refer to them by those
    /// names; the caller owns and disposes the returned command.
    /// </summary>
    internal static NpgsqlCommand Command(NpgsqlConnection connection, string sql, IReadOnlyList<object> parameters, int timeoutSeconds = CommandTimeoutSeconds)
    {
        var command = new NpgsqlCommand(sql, connection) { CommandTimeout = timeoutSeconds };
        for (var i = 0; i < parameters.Count; i++)
        {
            command.Parameters.AddWithValue("p" + i.ToString(CultureInfo.InvariantCulture), parameters[i]);
        }

        return command;
    }
}
