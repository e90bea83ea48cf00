using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Lists;

// Saved filter sets for the list screens. A user keeps named filter presets per
// list; a company-wide set (no owner) may be flagged IsCompanyDefault, and a
// personal pick per (list, user) overrides it. Get drops stored values whose
// filter path is unknown or not visible to the user; Save re-validates every
// path at save time. Every loader is scoped to the list.
public sealed class ListFilterSetService(
    ListService lists,
    CoreDbContext db,
    DbSession session,
    TimeProvider clock)
{
    public async Task<ListFilterSetsResponse> GetAsync(
        string key, ListUser user, CancellationToken cancellationToken)
    {
        var list = lists.GetList(lists.Model, key, user.Permissions);

        // Own presets plus the company-wide ones, one scan.
        var entries = await db.ListFilterSets.AsNoTracking()
            .Where(s => s.ListKey == list.Key && (s.UserId == user.UserId || s.UserId == null))
            .ToListAsync(cancellationToken);

        // The personal default is a separate store (not a flag on the set) — it
        // is per (list,user) by construction, so no single-default index needed.
        var personal = await db.ListFilterDefaults.AsNoTracking()
            .Where(d => d.ListKey == list.Key && d.UserId == user.UserId)
            .Select(d => d.SetId)
            .SingleOrDefaultAsync(cancellationToken);

        // Personal sets come first and company-wide sets after them. Each group is sorted by name
        // without regard to case.
        var sets = entries
            .OrderBy(s => s.UserId == null ? 1 : 0).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(s => new ListFilterSetDto(
                s.Id, s.Name, s.UserId == null, Visible(list, Read(s.Values), user)))
            .ToList();

        // The company default is taken from the loaded sets. It is null when no company set
        // carries the flag.
        return new ListFilterSetsResponse(sets, personal, entries.FirstOrDefault(s => s.UserId == null && s.IsCompanyDefault)?.Id, user.CanSetCompany);
    }

    // Create (no Id) or rename/overwrite (Id): a personal set is the caller’s,
    // the company-wide one needs CanSetCompany. Names stay unique per
    // (list, owner) — a different set already holding the name is the conflict.
    public async Task<ListFilterSetDto> SaveAsync(
        string key, SaveListFilterSetRequest request, ListUser user, CancellationToken cancellationToken)
    {
        var list = lists.GetList(lists.Model, key, user.Permissions);

        // Company rights are checked before any other validation, so an unauthorized request fails
        // as Forbidden first.
        if (request.Company && !user.CanSetCompany)
        {
            throw new ForbiddenException();
        }

        var name = Guard.NotEmpty(request.Name, "name");
        if (name.Length > 100)
        {
            throw new DomainException("list_filter_set_name_too_long", 100);
        }

        var values = Check(list, request.Values, user);

        Guid? owner = request.Company ? null : user.UserId;
        ListFilterSetEntry? entry = null;
        if (request.Id is { } id)
        {
            entry = await db.ListFilterSets
                .SingleOrDefaultAsync(s => s.Id == id && s.ListKey == list.Key, cancellationToken)
                ?? throw new NotFoundException("ListFilterSet", id);
            if (!MayChange(entry, user))
            {
                throw new ForbiddenException();
            }

            // An existing set keeps its stored owner whatever request.Company says, so the name
            // check and the permission check both apply to the set's real owner.
            owner = entry.UserId;
        }
        else if (await db.ListFilterSets.CountAsync(
                     s => s.ListKey == list.Key && s.UserId == owner, cancellationToken) >= 50)
        {
            // Overwriting an existing set is not gated; creating beyond the cap is.
            throw new DomainException("list_filter_sets_too_many", 50);
        }

        // The set being saved is left out, so re-saving under its own name is no conflict. Names
        // are compared lower-cased, so "Open" and "open" clash.
        if (await db.ListFilterSets.AnyAsync(
                s => s.ListKey == list.Key && s.UserId == owner && s.Id != (entry == null ? Guid.Empty : entry.Id)
                    && s.Name.ToLower() == name.ToLower(), cancellationToken))
        {
            throw new DomainException("list_filter_set_name_taken", name);
        }

        if (entry is null)
        {
            // The "[]" placeholder is always replaced by the serialized checked values below.
            entry = new ListFilterSetEntry
            {
                ListKey = list.Key,
                UserId = owner,
                Name = name,
                Values = "[]",
            };
            db.ListFilterSets.Add(entry);
        }

        entry.Name = name;
        // Only the output of Check is stored, never the request values.
        entry.Values = JsonSerializer.Serialize(values, ApiJson.Options);
        entry.UpdatedAt = clock.GetUtcNow();
        entry.UpdatedBy = user.UserId;

        await db.SaveChangesAsync(cancellationToken);
        return new ListFilterSetDto(entry.Id, entry.Name, entry.UserId == null, values);
    }

    public async Task DeleteAsync(string key, Guid id, ListUser user, CancellationToken cancellationToken)
    {
        var list = lists.GetList(lists.Model, key, user.Permissions);
        // The lookup is scoped to the list, so an id from another list gives NotFound.
        var entry = await db.ListFilterSets
            .SingleOrDefaultAsync(s => s.Id == id && s.ListKey == list.Key, cancellationToken)
            ?? throw new NotFoundException("ListFilterSet", id);
        if (!MayChange(entry, user))
        {
            throw new ForbiddenException();
        }

        db.ListFilterSets.Remove(entry);
        await db.SaveChangesAsync(cancellationToken);
    }

    // Company default = single-flag move (clear, then set); personal
    // default = replace / clear. A personal default beats the company one.
    public async Task SetDefaultAsync(
        string key, SetListFilterDefaultRequest request, ListUser user, CancellationToken cancellationToken)
    {
        var list = lists.GetList(lists.Model, key, user.Permissions);
        ListFilterSetEntry? entry = null;
        if (request.SetId is { } id)
        {
            // A personal default may point at your set or the company one; a
            // company default only at the company one (flag must not be mis-set).
            entry = await db.ListFilterSets
                .SingleOrDefaultAsync(s => s.Id == id && s.ListKey == list.Key
                    && (s.UserId == user.UserId || s.UserId == null), cancellationToken)
                ?? throw new NotFoundException("ListFilterSet", id);
        }

        if (request.Company)
        {
            if (!user.CanSetCompany)
            {
                throw new ForbiddenException();
            }
            // A company default must point at a company-wide set (UserId null).
            if (entry is not null && entry.UserId is not null)
            {
                throw new DomainException("list_filter_set_not_company");
            }

            // This runs straight against the database, outside the change tracker. It clears every
            // other company default of the list, so at most one flag is set afterwards. With no SetId,
            // this step alone clears the company default.
            await db.ListFilterSets
                .Where(s => s.ListKey == list.Key && s.UserId == null && s.IsCompanyDefault
                    && s.Id != (entry == null ? Guid.Empty : entry.Id))
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.IsCompanyDefault, false), cancellationToken);
            if (entry is not null)
            {
                entry.IsCompanyDefault = true;
                await db.SaveChangesAsync(cancellationToken);
            }
        }
        else
        {
            // A personal pick is replaced by delete then insert. With no SetId, only the delete
            // runs and the personal default is cleared.
            await db.ListFilterDefaults
                .Where(d => d.ListKey == list.Key && d.UserId == user.UserId)
                .ExecuteDeleteAsync(cancellationToken);
            if (entry is not null)
            {
                db.ListFilterDefaults.Add(new ListFilterDefaultEntry
                {
                    ListKey = list.Key,
                    UserId = user.UserId,
                    SetId = entry.Id,
                });
                await db.SaveChangesAsync(cancellationToken);
            }
        }
    }

    // Value suggestions: the distinct values of one filter path, built by the
    // list query builder with the caller's permissions and the list's scopes.
    // The caller's search is capped at 200 characters.
    public async Task<IReadOnlyList<ListPanelChoice>> ValuesAsync(
        string key, string path, string? search, ListUser user, CancellationToken cancellationToken)
    {
        var list = lists.GetList(lists.Model, key, user.Permissions);
        if (search is { Length: > 200 })
        {
            // An over-long search is cut to 200 characters, not rejected.
            search = search[..200];
        }

        var query = lists.QueryBuilder().BuildValues(
            list, path, search, user.Permissions, await lists.ScopesAsync(list.Key, cancellationToken));

        // The session connection may already be open; only a connection opened
        // here is closed again.
        var connection = (Npgsql.NpgsqlConnection)session.Connection;
        var opened = connection.State != System.Data.ConnectionState.Open;
        if (opened)
        {
            await connection.OpenAsync(cancellationToken);
        }

        try
        {
            var result = new List<ListPanelChoice>();
            await using var command = ListService.Command(connection, query.Sql, query.Parameters, 30);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Values are formatted with the invariant culture, so the text doesn't depend on
                // the server's locale. Label and value are the same string.
                var value = Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                result.Add(new ListPanelChoice(value, value));
            }

            return result;
        }
        finally
        {
            if (opened)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// A company set needs CanSetCompany. A personal set can be changed only by its owner;
    /// CanSetCompany grants nothing over other users' sets.
    /// </summary>
    private static bool MayChange(ListFilterSetEntry entry, ListUser user) =>
        entry.UserId is null ? user.CanSetCompany : entry.UserId == user.UserId;

    /// <summary>
    /// Malformed JSON gives an empty list, so one damaged set doesn't make the whole list fail to
    /// load.
    /// </summary>
    private static List<ListPanelValue> Read(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<ListPanelValue>>(json, ApiJson.Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    // Read-time filter: a stored value whose filter path is gone, disabled, or
    // not visible to this user simply drops — the set stays usable.
    private IReadOnlyList<ListPanelValue> Visible(
        ListDefinitionModel list, List<ListPanelValue> values, ListUser user)
    {
        // A null result means no path is known, so every value drops. Matching is
        // case-insensitive.
        var known = lists.Model.NormalizePanel(
            list, values.Select(v => v.Path).ToList(), user.Permissions) ?? [];
        return values.Where(v => known.Contains(v.Path, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    // The save-time screen: at most one value per path, at most 20 paths,
    // paths known + permission/enabled-filtered, all fields bounded; blank
    // values drop, text fields are trimmed.
    private List<ListPanelValue> Check(
        ListDefinitionModel list, IReadOnlyList<ListPanelValue>? values, ListUser user)
    {
        var result = new List<ListPanelValue>();
        foreach (var value in values ?? [])
        {
            // Null or empty values are skipped quietly and do not count toward the 20-path limit.
            if (value is null || value.IsEmpty)
            {
                continue;
            }

            // The path must normalize to exactly one known, visible field. A null path is checked
            // as "" and reported as an unknown field.
            var path = lists.Model.NormalizePanel(list, [value.Path ?? ""], user.Permissions)
                is { Count: 1 } p ? p[0] : throw new DomainException("list_unknown_field", value.Path ?? "");
            // A repeated path fails instead of merging, and so does a 21st value. Paths compare
            // case-insensitively.
            if (result.Count >= 20 || result.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainException("list_invalid_filter");
            }

            // TryParse writes its parsed form back into period, and that form is what gets stored.
            var period = value.Period?.Trim();
            if (!string.IsNullOrEmpty(period) && !Periods.TryParse(period, out period))
            {
                throw new DomainException("list_invalid_filter");
            }

            // Blanks are removed and exact duplicates merged before the 100 cap. For example, 120
            // entries with 30 blanks give 90 and pass.
            var multiSet = value.Values?.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
            // The length limits apply to Text, From and To before trimming.
            if (multiSet is { Count: > 100 } || multiSet?.Any(v => v.Length > 200) == true
                || value.Text is { Length: > 200 } || value.From is { Length: > 40 } || value.To is { Length: > 40 })
            {
                throw new DomainException("list_invalid_filter");
            }

            result.Add(new ListPanelValue
            {
                Path = path,
                Period = string.IsNullOrEmpty(period) ? null : period,
                From = string.IsNullOrWhiteSpace(value.From) ? null : value.From.Trim(),
                To = string.IsNullOrWhiteSpace(value.To) ? null : value.To.Trim(),
                Values = multiSet is { Count: > 0 } ? multiSet : null,
                Text = string.IsNullOrWhiteSpace(value.Text) ? null : value.Text.Trim(),
                Flag = value.Flag,
            });
        }

        return result;
    }
}
