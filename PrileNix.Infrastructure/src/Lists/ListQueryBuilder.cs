/*
 * Turns a list request into parameterized PostgreSQL-style SQL (ILIKE, NULLS LAST, GROUPING SETS).
 * Each public builder creates a fresh Context for the root entity and resolves paths through the
 * model. Context mints LEFT JOIN aliases and @pN placeholders as expressions are rendered. Filters
 * pass through the recursive BuildFilter; Based then prepends the entity's base filter, and Scoped
 * appends injection scopes. The FROM clause is read from the Context only after every expression
 * has been rendered, so it carries every join that SELECT, WHERE and ORDER BY asked for.
 */
using System.Globalization;
using System.Text;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Lists;

/// <summary>
/// Composes the parameterized SQL for a list request — SELECT/JOIN per resolved
/// path, WHERE for every filter operator, ORDER BY/LIMIT/OFFSET and the
/// matching COUNT. Path SQL comes from the catalogue; every raw value is a
/// bound parameter. Aliases are t0, then t1..tN minted in join order; the
/// client id column aliases to "$id".
/// </summary>
public sealed class ListQueryBuilder
{
    /// <summary>
    /// Resolves client paths against the caller's permissions and supplies the entities, so every
    /// path in the SQL comes from here.
    /// </summary>
    private readonly ListModel _model;
    /// <summary>
    /// Maps a period token to a range that is used as a half-open From..To; when null, every
    /// "period" filter is refused.
    /// </summary>
    private readonly Func<string, (DateTimeOffset From, DateTimeOffset To)>? _periods;
    /// <summary>
    /// Bound as a parameter when a DateTime group key is bucketed; null falls back to "UTC".
    /// </summary>
    private readonly string? _timeZone;

    // Malformed/adversarial requests are rejected, never crash the builder:
    // a filter tree with more nodes than this is refused outright.
    private const int MaxFilterNodes = 50;

    /// <summary>Output alias of the aggregation group key (client row key).</summary>
    public const string GroupColumn = "$g";

    public ListQueryBuilder(
        ListModel model,
        Func<string, (DateTimeOffset From, DateTimeOffset To)>? periods = null,
        string? timeZone = null)
    {
        _model = model;
        _periods = periods;
        _timeZone = timeZone;
    }

    /// <summary>
    /// Puts the root entity's base filter in front of the caller's condition: base "{t}.x IS NULL"
    /// and where "y" give "(t0.x IS NULL) AND (y)". With no base filter, where is returned as it
    /// came.
    /// </summary>
    private static string Based(Context context, string? where) =>
        context.Root.BaseFilter is not { } sql
            ? where!
            : where is null ? $"({Anchor(sql)})" : $"({Anchor(sql)}) AND ({where})";

    /// <summary>
    /// A base filter always belongs to the root table, so {t} always becomes t0.
    /// </summary>
    private static string Anchor(string sql) => sql.Replace("{t}", "t0", StringComparison.Ordinal);

    // Injection scopes are SQL authored in code next to their renderer and
    // bound to whatever the server resolved for the caller — no client SQL.
    // Every non-{t} brace token is an index into this scope's own values.
    private static string? Scoped(Context context, string? where, IReadOnlyList<ListScopeFilter>? scopes)
    {
        // A null scope list counts as empty; each scope is ANDed on in list order.
        foreach (var scope in scopes ?? [])
        {
            // Each {n} token becomes a new parameter holding scope.Values[n], so a token used
            // twice binds its value twice: "{t}.org = {0}" with three parameters already added
            // becomes "t0.org = @p3".
            var sql = System.Text.RegularExpressions.Regex.Replace(
                scope.Sql.Replace("{t}", "t0", StringComparison.Ordinal),
                @"\{(\d+)\}",
                m => context.Add(scope.Values[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]));
            where = where is null ? $"({sql})" : $"{where} AND ({sql})";
        }

        // Null only when no condition came in and no scope was applied.
        return where;
    }

    /// <summary>
    /// Builds the flat query. exportRows overrides take/skip and leaves out the
    /// required paths and the links.
    /// </summary>
    public BuiltListQuery Build(
        ListDefinitionModel list,
        ListQueryRequest request,
        IReadOnlySet<string> permissions,
        int? exportRows = null,
        IReadOnlyList<ListScopeFilter>? scopes = null)
    {
        // A fresh Context per call, so join aliases restart at t1 and placeholders at @p0.
        var context = new Context(_model.Entities[list.RootEntity]);
        var requested = request.Columns ?? [];
        // Export mode drops the required paths, so it returns exactly the requested columns plus
        // nothing else.
        IReadOnlyList<string> required = exportRows is null ? list.RequiredPaths : [];
        var columns = new List<ResolvedListPath>();
        // Requested paths come first, so c0.. follow the client's order; a path resolving to one
        // already kept is dropped and the first position stays.
        foreach (var path in requested.Concat(required).ToList())
        {
            var resolved = _model.Resolve(list, path, permissions);
            if (columns.All(c => c.Path != resolved.Path))
            {
                columns.Add(resolved);
            }
        }

        // Caps at 40 columns plus the required ones: with 3 required paths, up to 43 distinct
        // columns pass. Link key columns are added later and do not count; export skips the cap.
        if (exportRows is null && columns.Count > 40 + list.RequiredPaths.Count)
        {
            throw new DomainException("list_too_many_columns", 40);
        }

        var links = new List<ListLinkModel>();
        // Iterates over a copy because the loop appends link key columns to columns; export mode
        // adds no links.
        foreach (var column in exportRows is null ? columns.ToList() : [])
        {
            var link = _model.LinkOf(list, column, permissions);
            if (link is null)
            {
                continue;
            }

            links.Add(link);
            // The link's IdPath is appended as an extra column when absent, so each row carries
            // the id the link points to.
            var key = _model.Resolve(list, link.IdPath, permissions);
            if (columns.All(c => c.Path != key.Path))
            {
                columns.Add(key);
            }
        }

        // The row key always comes first as "$id"; c{i} matches index i of the returned columns
        // list.
        var select = new StringBuilder($"t0.{Quote(context.Root.KeyColumn)} AS \"$id\"");

        for (var i = 0; i < columns.Count; i++)
        {
            // Rendering an expression may append LEFT JOINs to the Context as a side effect.
            select.Append($", {context.Expression(columns[i])} AS c{i}");
        }

        var filterNodes = 0;
        // One node counter spans the whole filter tree. The client filter's parameters are added
        // before any scope parameters.
        var filter = Based(context, request.Filter is { } root ? BuildFilter(root, list, permissions, context, ref filterNodes) : null);
        filter = Scoped(context, filter, scopes);
        // A null or empty client sort falls back to the list's factory sort.
        var sort = request.Sort is { Count: > 0 } ? request.Sort : list.Factory.Sort;
        var order = new List<string>();
        foreach (var item in sort)
        {
            var path = _model.Resolve(list, item.Path, permissions);
            order.Add($"{context.Expression(path)} {(item.Descending ? "DESC" : "ASC")} NULLS LAST");
        }

        // The root key is the final tiebreaker, so rows with equal sort keys keep a fixed order
        // and OFFSET paging neither repeats nor skips them.
        order.Add($"t0.{Quote(context.Root.KeyColumn)}");

        // Take is clamped to 1..500 (0 becomes 1, 1000 becomes 500) and a negative skip becomes 0;
        // exportRows replaces take and forces skip to 0.
        var take = exportRows ?? Math.Clamp(request.Take, 1, 500);
        var skip = exportRows is null ? Math.Max(0, request.Skip) : 0;
        // Built only after every Expression call, so the joins are complete.
        var from = $"{Quote(context.Root.Schema)}.{Quote(context.Root.Table)} t0{context.Joins}";
        var where = filter is null ? "" : $" WHERE {filter}";
        // The COUNT reuses FROM, WHERE and the same parameter list, ignoring order and paging, so
        // both statements bind identically.
        return new(
            $"SELECT {select} FROM {from}{where} ORDER BY {string.Join(", ", order)} LIMIT {take} OFFSET {skip}",
            $"SELECT COUNT(*) FROM {from}{where}",
            context.Parameters,
            columns,
            links);
    }

    /// <summary>Distinct non-empty values of one path for a header filter:
    /// capped, ordered, and scoped like the grid itself.</summary>
    public BuiltListQuery BuildValues(
        ListDefinitionModel list,
        string path,
        string? search,
        IReadOnlySet<string> permissions,
        IReadOnlyList<ListScopeFilter>? scopes = null)
    {
        var context = new Context(_model.Entities[list.RootEntity]);
        var resolved = _model.Resolve(list, path, permissions);
        // Only Text, Number and Enum paths can feed a header value list; other types are refused.
        if (resolved.Field.Type is not (ListFieldType.Text or ListFieldType.Number or ListFieldType.Enum))
        {
            throw new DomainException("list_invalid_filter");
        }

        var expression = context.Expression(resolved);
        var where = $"{expression} IS NOT NULL";
        // The search is trimmed, escaped and wrapped for a substring match: "50%" binds as
        // "%50\%%".
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Non-text values are searched through their text form.
            var subject = resolved.Field.Type == ListFieldType.Text ? expression : $"CAST({expression} AS text)";
            where += $" AND {subject} ILIKE {context.Add("%" + Escape(search.Trim()) + "%")} ESCAPE '\\'";
        }

        where = Scoped(context, Based(context, where), scopes);
        var from = $"{Quote(context.Root.Schema)}.{Quote(context.Root.Table)} t0{context.Joins}";
        // ORDER BY 1 sorts by the value itself; the count text is empty because this result has no
        // total.
        return new(
            $"SELECT DISTINCT {expression} AS v FROM {from} WHERE {where} ORDER BY 1 LIMIT 50",
            "",
            context.Parameters,
            [resolved],
            []);
    }

    /// <summary>
    /// One page of the grouped grid: every level key selected (a date-typed key
    /// optionally bucketed by period), ORDER BY the group keys in the chosen
    /// directions, then the sort, then the row key. Returns the columns whose
    /// positions the rows carry: level keys g0..gN-1 (alias GroupColumn+index),
    /// then the caller's columns c0..
    /// </summary>
    public BuiltListQuery BuildRows(
        ListDefinitionModel list,
        IReadOnlyList<(ResolvedListPath Path, ListGroupPeriod Period)> groups,
        IReadOnlyList<bool> descending,
        IReadOnlyList<ResolvedListPath> columns,
        IReadOnlyList<ListSort> sort,
        ListFilter? filter,
        IReadOnlySet<string> permissions,
        int rows)
    {
        var context = new Context(_model.Entities[list.RootEntity]);
        var selected = new List<ResolvedListPath>();
        var select = new StringBuilder($"t0.{Quote(context.Root.KeyColumn)} AS \"$id\"");
        var order = new List<string>();
        // Each level key is selected as g{i} and ordered before the sort in its own direction;
        // descending needs an entry for every group.
        for (var i = 0; i < groups.Count; i++)
        {
            var expression = GroupExpression(context, groups[i].Path, groups[i].Period);
            select.Append($", {expression} AS g{i}");
            order.Add($"g{i} {(descending[i] ? "DESC" : "ASC")} NULLS LAST");
            // Group keys are reported as paths "$g0", "$g1".. with no steps and the field from
            // GroupField, so callers read them like ordinary columns.
            selected.Add(new(
                GroupColumn + i.ToString(CultureInfo.InvariantCulture), [], GroupField(groups[i].Path, groups[i].Period)));
        }

        for (var i = 0; i < columns.Count; i++)
        {
            select.Append($", {context.Expression(columns[i])} AS c{i}");
            selected.Add(columns[i]);
        }

        var filterNodes = 0;
        // WHERE here combines only the base filter and the caller's filter.
        var where = Based(context, filter is null ? null : BuildFilter(filter, list, permissions, context, ref filterNodes));
        foreach (var item in sort)
        {
            var path = _model.Resolve(list, item.Path, permissions);
            order.Add($"{context.Expression(path)} {(item.Descending ? "DESC" : "ASC")} NULLS LAST");
        }

        order.Add($"t0.{Quote(context.Root.KeyColumn)}");
        var from = $"{Quote(context.Root.Schema)}.{Quote(context.Root.Table)} t0{context.Joins}";
        var whereClause = where is null ? "" : $" WHERE {where}";
        // Paged by LIMIT rows alone, with no OFFSET.
        return new(
            $"SELECT {select} FROM {from}{whereClause} ORDER BY {string.Join(", ", order)} LIMIT {rows}",
            $"SELECT COUNT(*) FROM {from}{whereClause}",
            context.Parameters,
            selected,
            []);
    }

    /// <summary>
    /// Per-level totals in one pass: GROUP BY GROUPING SETS over every level
    /// key plus the carried currency, so totals never cross currencies and
    /// every level is in the same result (level is the number of keys that
    /// are not rolled up).
    /// </summary>
    public (string Sql, IReadOnlyList<object?> Parameters) BuildTotals(
        ListDefinitionModel list,
        IReadOnlyList<(ResolvedListPath Path, ListGroupPeriod Period)> groups,
        IReadOnlyList<(ResolvedListPath Path, ListAggregate Aggregate)> aggregates,
        ResolvedListPath? currency,
        ListFilter? filter,
        IReadOnlySet<string> permissions)
    {
        var context = new Context(_model.Entities[list.RootEntity]);
        var inner = new List<string>();
        var names = new List<string>();
        // The inner query names the keys g0.., so the outer GROUP BY and GROUPING() can refer to
        // them by name.
        for (var i = 0; i < groups.Count; i++)
        {
            names.Add("g" + i.ToString(CultureInfo.InvariantCulture));
            inner.Add($"{GroupExpression(context, groups[i].Path, groups[i].Period)} AS {names[i]}");
        }

        // Without a currency path, a typed NULL keeps a currency column in every grouping set.
        inner.Add($"{(currency is null ? "NULL::text" : context.Expression(currency))} AS currency");
        var measures = new List<string>();
        for (var i = 0; i < aggregates.Count; i++)
        {
            inner.Add($"{context.Expression(aggregates[i].Path)} AS a{i}");
            // Sum is cast to numeric and Average rounded to 6 places; any aggregate beyond the
            // four named counts non-null values.
            measures.Add(aggregates[i].Aggregate switch
            {
                ListAggregate.Sum => $"SUM(a{i})::numeric",
                ListAggregate.Average => $"ROUND(AVG(a{i})::numeric, 6)",
                ListAggregate.Min => $"MIN(a{i})",
                ListAggregate.Max => $"MAX(a{i})",
                _ => $"COUNT(a{i})",
            });
        }

        var filterNodes = 0;
        var where = Based(context, filter is null ? null : BuildFilter(filter, list, permissions, context, ref filterNodes));
        var from = $"{Quote(context.Root.Schema)}.{Quote(context.Root.Table)} t0{context.Joins}";
        // The sets are key prefixes, each with currency: two groups give (currency), (g0,
        // currency), (g0, g1, currency).
        var sets = string.Join(", ", Enumerable.Range(0, names.Count + 1)
            .Select(n => "(" + string.Join(", ", names.Take(n).Append("currency")) + ")"));
        // GROUPING is 0 for a key that is present, so for the (g0, currency) set with two keys,
        // level is (1-0)+(1-1) = 1; with no groups the level is always 0.
        var level = names.Count == 0 ? "0" : string.Join(" + ", names.Select(n => $"(1 - GROUPING({n}))"));
        var outer = names.Count == 0 ? "" : string.Concat(names.Select(n => $"{n}, "));
        // Each output row is level, the keys, currency and COUNT(*), then the measures in
        // aggregate order.
        return (
            $"SELECT {level} AS level, {outer}currency, COUNT(*){string.Concat(measures.Select(o => ", " + o))} " +
            $"FROM (SELECT {string.Join(", ", inner)} FROM {from}{(where is null ? "" : $" WHERE {where}")}) q " +
            $"GROUP BY GROUPING SETS ({string.Join(", ", sets)}) LIMIT 20001",
            context.Parameters);
    }

    // The key column's own labels flow through verbatim;
    // a period-bucketed key becomes plain text of the period string.
    public static ListFieldModel GroupField(ResolvedListPath path, ListGroupPeriod period) =>
        PeriodFormat(path.Field.Type, period) is null
            ? path.Field
            : new(path.Field.Name, path.Field.LabelKey, "", ListFieldType.Text, null, null, null, path.Field.Labels);

    /// <summary>
    /// Only DateTime keys are bucketed; any other type returns null and groups on its raw value. In
    /// to_char the quoted "Q" is literal, so the second quarter renders as "&lt;year&gt; Q2"; a
    /// period outside Year, Quarter and Month buckets by day.
    /// </summary>
    private static string? PeriodFormat(ListFieldType type, ListGroupPeriod period) => type != ListFieldType.DateTime ? null : period switch
    {
        ListGroupPeriod.Year => "YYYY",
        ListGroupPeriod.Quarter => "YYYY \"Q\"Q",
        ListGroupPeriod.Month => "YYYY-MM",
        _ => "YYYY-MM-DD",
    };

    // Timestamp bucketed in the caller's IANA zone; the format is derived from
    // the column type, never from input, so its inlining stays injection-safe.
    private string GroupExpression(Context context, ResolvedListPath path, ListGroupPeriod period)
    {
        // The time zone is bound as a parameter while the format is inlined: Month gives
        // to_char(expr::timestamptz AT TIME ZONE @pN, 'YYYY-MM').
        var format = PeriodFormat(path.Field.Type, period);
        return format is null
            ? context.Expression(path)
            : $"to_char({context.Expression(path)}::timestamptz AT TIME ZONE {context.Add(_timeZone ?? "UTC")}, '{format}')";
    }

    // nodes is the running count of (sub)trees built; breadth counts too.
    private string? BuildFilter(
        ListFilter node,
        ListDefinitionModel list,
        IReadOnlySet<string> permissions,
        Context context,
        ref int nodes)
    {
        // Counted before the work, so the 51st node, group or leaf, raises list_invalid_filter.
        if (++nodes > MaxFilterNodes)
        {
            throw new DomainException("list_invalid_filter");
        }

        // A node with children is a group; its own path, operator and value are ignored.
        if (node.Children is { Count: > 0 })
        {
            // Logic defaults to "and" and is matched case-insensitively; any other word is
            // refused.
            var logic = (node.Logic ?? "and").ToLowerInvariant() switch
            {
                "and" => " AND ",
                "or" => " OR ",
                _ => throw new DomainException("list_invalid_filter"),
            };

            var parts = new List<string>();
            foreach (var child in node.Children)
            {
                var sql = BuildFilter(child, list, permissions, context, ref nodes);
                if (sql is not null)
                {
                    parts.Add(sql);
                }
            }

            // Children that yield null are dropped, and a group left with none yields null so its
            // parent omits it; a single part is still parenthesized.
            return parts.Count == 0 ? null : "(" + string.Join(logic, parts) + ")";
        }

        // A leaf with no path adds no condition.
        if (string.IsNullOrEmpty(node.Path))
        {
            return null;
        }

        // Panel paths use list-authored SQL and accept only the "in" operator.
        if (ListPanel.IsSpecial(node.Path))
        {
            var special = list.PanelFilter(node.Path, permissions)
                ?? throw new DomainException("list_unknown_column", node.Path);
            if (!string.Equals(node.Operator, "in", StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException("list_invalid_filter");
            }

            // Every {0} becomes one shared array parameter, typed by the panel's ValueType.
            return "(" + special.Sql.Replace("{t}", "t0", StringComparison.Ordinal)
                .Replace("{0}", context.Add(Values(node, special.ValueType)), StringComparison.Ordinal) + ")";
        }

        var resolved = _model.Resolve(list, node.Path, permissions);
        var expression = context.Expression(resolved);
        var type = resolved.Field.Type;
        var op = (node.Operator ?? "equal").ToLowerInvariant();
        // Text "in" lowercases both sides for a case-insensitive match; other types compare
        // against a typed array.
        if (op == "in")
        {
            var values = Values(node, type);
            return type != ListFieldType.Text
                ? $"{expression} = ANY({context.Add(values)})"
                : $"lower({expression}) = ANY({context.Add(((string[])values).Select(v => v.ToLowerInvariant()).ToArray())})";
        }

        // The "empty" operators are plain synonyms of the null checks.
        switch (op)
        {
            case "isnull":
            case "isempty":
                return $"{expression} IS NULL";
            case "isnotnull":
            case "isnotempty":
                return $"{expression} IS NOT NULL";
            case "startswith":
            case "contains":
            case "endswith":
            case "doesnotcontain":
            {
                var escaped = Escape(node.Value ?? "");
                var pattern = op switch
                {
                    "startswith" => escaped + "%",
                    "endswith" => "%" + escaped,
                    _ => "%" + escaped + "%",
                };
                // Non-text values are pattern-matched through their text cast.
                var target = type == ListFieldType.Text ? expression : $"CAST({expression} AS text)";
                if (op == "contains" && type == ListFieldType.Text)
                {
                    // A multi-word Text "contains" needs every word somewhere, in any order: "red
                    // car" becomes two ILIKE tests joined by AND.
                    var words = (node.Value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 1)
                    {
                        return "(" + string.Join(" AND ", words.Select(w => $"{target} ILIKE {context.Add("%" + Escape(w) + "%")} ESCAPE '\\'")) + ")";
                    }
                }

                var like = $"{target} ILIKE {context.Add(pattern)} ESCAPE '\\'";
                // NOT ILIKE on NULL gives NULL, so rows with NULL are added explicitly to
                // "doesnotcontain".
                return op == "doesnotcontain" ? $"({expression} IS NULL OR NOT {like})" : like;
            }
        }

        if (op == "period")
        {
            // Needs a Date or DateTime path, a range function and a token Periods accepts.
            if (type is not (ListFieldType.Date or ListFieldType.DateTime) || _periods is null || !Periods.TryParse(node.Value, out var period))
            {
                throw new DomainException("list_invalid_filter");
            }

            var (from, to) = _periods(period);
            // A half-open range: To itself is excluded.
            return $"({expression} >= {context.Add(from)} AND {expression} < {context.Add(to)})";
        }

        // A null value turns equal and notequal into null checks; every other operator is refused.
        if (node.Value is null)
        {
            return op switch
            {
                "equal" => $"{expression} IS NULL",
                "notequal" => $"{expression} IS NOT NULL",
                _ => throw new DomainException("list_invalid_filter"),
            };
        }

        // Parse raises list_invalid_filter for a value that does not fit the type.
        var value = Parse(node.Value, type);
        // ILIKE with an escaped value and no wildcards is a case-insensitive exact match; notequal
        // also keeps NULL rows.
        if (type == ListFieldType.Text && (op is "equal" or "notequal"))
        {
            var like = $"{expression} ILIKE {context.Add(Escape((string)value))} ESCAPE '\\'";
            return op == "equal" ? like : $"({expression} IS NULL OR NOT {like})";
        }

        if (type == ListFieldType.DateTime && (op is "equal" or "notequal"))
        {
            // The parsed UTC instant starts a 24-hour window, so a midnight-UTC value matches that
            // whole UTC day.
            var day = (DateTimeOffset)value;
            var range = $"({expression} >= {context.Add(day)} AND {expression} < {context.Add(day.AddDays(1))})";
            return op == "equal" ? range : $"({expression} IS NULL OR NOT {range})";
        }

        var comparison = op switch
        {
            "equal" => "=",
            "notequal" => "<>",
            "greaterthan" => ">",
            "greaterthanorequal" => ">=",
            "lessthan" => "<",
            "lessthanorequal" => "<=",
            _ => throw new DomainException("list_invalid_filter"),
        };
        // Notequal also keeps NULL rows, which a bare <> would drop.
        var condition = $"{expression} {comparison} {context.Add(value)}";
        return op == "notequal" ? $"({expression} IS NULL OR {condition})" : condition;
    }

    /// <summary>
    /// Blank entries are dropped, the rest trimmed and made distinct ordinally: [" a", "a", ""]
    /// becomes ["a"]. The result must hold 1..100 values of at most 200 characters each.
    /// </summary>
    private static Array Values(ListFilter node, ListFieldType type)
    {
        var values = (node.Values ?? []).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.Ordinal).ToList();
        if (values.Count > 100 || values.Count == 0 || values.Any(v => v.Length > 200))
        {
            throw new DomainException("list_invalid_filter");
        }

        // Typed arrays bind as one array parameter for = ANY; DateTime and other types are refused
        // here.
        return type switch
        {
            ListFieldType.Number => values.Select(v => Parse(v, type)).Cast<decimal>().ToArray(),
            ListFieldType.Boolean => values.Select(v => Parse(v, type)).Cast<bool>().ToArray(),
            ListFieldType.Enum => values.Select(v => Parse(v, type)).Cast<Guid>().ToArray(),
            ListFieldType.Text => values.ToArray(),
            _ => throw new DomainException("list_invalid_filter"),
        };
    }

    // Invariant culture everywhere: the wire format is JSON, and the host may
    // run under a comma-decimal OS locale — never the "current" culture.
    private static object Parse(string value, ListFieldType type)
    {
        // A DateTime with no offset is read as UTC and normalized to UTC; Boolean takes "true" or
        // "false" in any case; any type outside the four named passes through as the raw string.
        try
        {
            return type switch
            {
                ListFieldType.Number => decimal.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture),
                ListFieldType.DateTime => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
                ListFieldType.Boolean => bool.Parse(value),
                ListFieldType.Enum => Guid.Parse(value),
                _ => value,
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // Only format and overflow failures become list_invalid_filter.
            throw new DomainException("list_invalid_filter");
        }
    }

    // LIKE/ILIKE metacharacters are masked; patterns are matched with ESCAPE '\'.
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Embedded double quotes are doubled: my"col becomes "my""col".
    /// </summary>
    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Mutable per-query state; each build creates its own instance.
    /// </summary>
    private sealed class Context
    {
        /// <summary>
        /// Joins are keyed by step prefix, so paths sharing a relation prefix reuse one join and
        /// alias.
        /// </summary>
        private readonly Dictionary<string, string> _aliases = new(StringComparer.Ordinal);
        private readonly StringBuilder _joins = new();
        private readonly List<object?> _parameters = [];

        public Context(ListEntityModel root) => Root = root;

        public ListEntityModel Root { get; }

        public string Joins => _joins.ToString();

        public IReadOnlyList<object?> Parameters => _parameters;

        public string Add(object? value)
        {
            _parameters.Add(value);
            return "@p" + (_parameters.Count - 1).ToString(CultureInfo.InvariantCulture);
        }

        public string Expression(ResolvedListPath path)
        {
            // The walk starts at the root; each new step joins its target's key to the previous
            // alias's foreign key.
            var alias = "t0";
            foreach (var step in path.Steps)
            {
                if (!_aliases.TryGetValue(step.Prefix, out var next))
                {
                    // Aliases count up from t1 in the order prefixes are first seen.
                    next = "t" + (_aliases.Count + 1).ToString(CultureInfo.InvariantCulture);
                    _aliases[step.Prefix] = next;
                    _joins.Append($" LEFT JOIN {Quote(step.Target.Schema)}.{Quote(step.Target.Table)} {next}")
                        .Append($" ON {next}.{Quote(step.Target.KeyColumn)} = {alias}.{Quote(step.Relation.ForeignKeyColumn)}");
                }

                alias = next;
            }

            // The field template gets the last alias and is parenthesized, so operators written
            // around it bind to the whole expression.
            return "(" + path.Field.SqlTemplate.Replace("{t}", alias, StringComparison.Ordinal) + ")";
        }
    }
}
