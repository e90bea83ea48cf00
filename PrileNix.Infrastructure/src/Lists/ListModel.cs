/*
 * Indexes entity and list definitions by case-insensitive name and answers permission-filtered
 * questions about them. Dotted column paths are resolved by walking relations from a list's root
 * entity to a final field. Each target entity and the field must pass the permission check, and a
 * null permission counts as granted. Normalize runs a caller-supplied layout through that
 * resolver: it drops columns, panel items and rules that fail and reports them in a removed list,
 * silently drops failing sort entries, and caps counts and sizes. BuildSchema walks the visible
 * entity graph breadth-first, and LinkOf and IsLink decide which fields open an entity card.
 */
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Lists;

public sealed class ListModel(IEnumerable<ListEntityModel> entities, IEnumerable<ListDefinitionModel> lists) {
    /// <summary>
    /// ToDictionary throws if two names differ only by letter case, so names must be unique
    /// case-insensitively.
    /// </summary>
    public IReadOnlyDictionary<string, ListEntityModel> Entities { get; } = entities.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, ListDefinitionModel> Lists { get; } = lists.ToDictionary(l => l.Key, StringComparer.OrdinalIgnoreCase);
    public ListDefinitionModel GetList(string key, IReadOnlySet<string> permissions) {
        // A missing list and a list whose root entity is unknown both report NotFound. Only after
        // that are the list and root permissions checked, which gives Forbidden.
        if (!Lists.TryGetValue(key, out var list) || !Entities.TryGetValue(list.RootEntity, out var root)) throw new NotFoundException("List", key);
        if (!Allowed(list.Permission, permissions) || !Allowed(root.Permission, permissions)) throw new ForbiddenException();
        return list;
    }
    /// <summary>
    /// Every part but the last must be a relation of the current entity, and the last part must be
    /// a field. For example, "customer.address.city" takes two hops and then reads city. The
    /// five-part cap allows at most four hops. The rebuilt path uses the stored relation and field
    /// names rather than the typed parts. The root entity is looked up with the indexer, which
    /// expects the list to have passed GetList.
    /// </summary>
    public bool TryResolve(ListDefinitionModel list, string path, IReadOnlySet<string> permissions, out ResolvedListPath resolved) {
        resolved = null;
        var parts = path.Split('.');
        if (parts.Length == 0 || parts.Length > 5 || parts.Any(string.IsNullOrWhiteSpace)) return false;
        var entity = Entities[list.RootEntity];
        var steps = new List<ListPathStep>();
        for (var i = 0; i < parts.Length - 1; i++) {
            if (!entity.Relations.TryGetValue(parts[i], out var relation) || !Entities.TryGetValue(relation.TargetEntity, out var target) || !Allowed(target.Permission, permissions)) return false;
            var prefix = steps.Count == 0 ? relation.Name : steps[^1].Prefix + "." + relation.Name;
            steps.Add(new(prefix, relation, target));
            entity = target;
        }
        // "$id" selects the entity's key field, which still goes through the permission check
        // below.
        var field = parts[^1] == "$id" ? entity.KeyField : entity.Fields.GetValueOrDefault(parts[^1]);
        if (field is null || !Allowed(field.Permission, permissions)) return false;
        var resolvedPath = steps.Count == 0 ? field.Name : steps[^1].Prefix + "." + field.Name;
        resolved = new(resolvedPath, steps, field);
        return true;
    }
    /// <summary>
    /// A card needs a route, and both the entity permission and the card permission must be
    /// granted.
    /// </summary>
    public static bool CardAllowed(ListEntityModel entity, IReadOnlySet<string> permissions) => entity.CardRoute is not null && Allowed(entity.Permission, permissions) && Allowed(entity.CardPermission, permissions);
    /// <summary>
    /// A label field links to its own owner's card through the owner's "$id". Otherwise FieldLinks
    /// names a relation of the owner, and that relation's key is resolved. For example, owner
    /// prefix "customer." with link "country" resolves "customer.country.$id". The link comes back
    /// null if that resolution fails, for example past the five-part limit.
    /// </summary>
    public ListLinkModel LinkOf(ListDefinitionModel list, ResolvedListPath column, IReadOnlySet<string> permissions) {
        var owner = column.Steps.Count == 0 ? Entities[list.RootEntity] : column.Steps[^1].Target;
        var ownerPrefix = column.Steps.Count == 0 ? "" : column.Steps[^1].Prefix + ".";
        if (owner.LabelFields?.Contains(column.Field.Name) == true && CardAllowed(owner, permissions)) return new(column.Path, ownerPrefix + "$id", owner.CardRoute!);
        var link = owner.FieldLinks?.GetValueOrDefault(column.Field.Name);
        if (link is not null && TryResolve(list, ownerPrefix + link + ".$id", permissions, out var related) && CardAllowed(related.Steps[^1].Target, permissions))
            return new(column.Path, related.Path, related.Steps[^1].Target.CardRoute!);
        return null;
    }
    public ResolvedListPath Resolve(ListDefinitionModel list, string path, IReadOnlySet<string> permissions) => TryResolve(list, path, permissions, out var resolved) ? resolved! : throw new DomainException("list_unknown_column", path);
    /// <summary>
    /// Columns are deduplicated by resolved path and capped at 40. Extra valid columns are dropped
    /// without being reported. A width of 20 is clamped to 40, and one of 5000 to 1000. Grouping
    /// keeps only paths that match a kept column, at most 3, and empty groups or rules become null.
    /// </summary>
    public (ListLayout Layout, IReadOnlyList<string> Removed) Normalize(ListDefinitionModel list, ListLayout layout, IReadOnlySet<string> permissions) {
        var removed = new List<string>();
        var columns = new List<ListLayoutColumn>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in layout.Columns ?? [])
        {
            // A null column or a column with a null path is reported as an empty string.
            if (column is null || !TryResolve(list, column.Path ?? "", permissions, out var resolved)) { removed.Add(column?.Path ?? ""); continue; }
            if (seen.Add(resolved.Path) && columns.Count < 40) columns.Add(new(resolved.Path, column.Width is { } width ? Math.Clamp(width, 40, 1000) : null));
        }
        var sort = new List<Contracts.Lists.ListSort>();
        foreach (var item in layout.Sort ?? [])
        {
            // Sort entries that fail to resolve are skipped without being added to removed.
            if (item is null || !TryResolve(list, item.Path ?? "", permissions, out var resolved)) continue;
            if (sort.All(s => s.Path != resolved.Path)) sort.Add(new(resolved.Path, item.Descending));
        }
        var group = (layout.Group ?? []).Select(path => columns.FirstOrDefault(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase))?.Path).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
        // A page size outside the allowed set falls back to the list factory's default.
        var pageSize = ListLimits.PageSizes.Contains(layout.PageSize) ? layout.PageSize : list.Factory.PageSize;
        var rules = NormalizeRules(list, layout.Rules, permissions, removed);
        return (new(list.Key, columns, sort, pageSize, 1, NormalizeActions(layout.Actions), group.Count > 0 ? group : null, rules.Count > 0 ? rules : null) { Panel = NormalizePanel(list, layout.Panel, permissions, removed) }, removed);
    }
    /// <summary>
    /// An item that PanelFilter recognises is kept as typed, and any other item must resolve as a
    /// column path. Results are deduplicated case-insensitively and capped at 20. The removed list
    /// is optional.
    /// </summary>
    public IReadOnlyList<string>? NormalizePanel(ListDefinitionModel list, IReadOnlyList<string>? panel, IReadOnlySet<string> permissions, List<string>? removed = null)
    {
        if (panel is null) return null;
        var result = new List<string>();
        foreach (var item in panel)
        {
            string key;
            if (list.PanelFilter(item ?? "", permissions) is not null) key = item!;
            else if (TryResolve(list, item ?? "", permissions, out var resolved)) key = resolved.Path;
            else { removed?.Add(item ?? ""); continue; }
            if (!result.Contains(key, StringComparer.OrdinalIgnoreCase) && result.Count < 20) result.Add(key);
        }
        return result;
    }
    /// <summary>
    /// Undefined values, such as arbitrary integers cast to the enum, become Default.
    /// </summary>
    private static Contracts.Lists.ListRuleColor Color(Contracts.Lists.ListRuleColor color) => Enum.IsDefined(color) ? color : Contracts.Lists.ListRuleColor.Default;
    /// <summary>
    /// The 30-rule cap is checked first, so rules past it are skipped without being reported. A
    /// blank column is allowed and gives a row-level rule. Every path in a parsed condition must
    /// resolve, and only the first failing path is reported.
    /// </summary>
    private List<Contracts.Lists.ListRule> NormalizeRules(ListDefinitionModel list, IReadOnlyList<Contracts.Lists.ListRule> rules, IReadOnlySet<string> permissions, List<string> removed)
    {
        var result = new List<Contracts.Lists.ListRule>();
        foreach (var rule in rules ?? [])
        {
            if (rule is null || result.Count >= 30) continue;
            string? column = null;
            if (!string.IsNullOrWhiteSpace(rule.Column))
            {
                if (!TryResolve(list, rule.Column, permissions, out var resolved)) { removed.Add(rule.Column); continue; }
                column = resolved.Path;
            }
            var condition = string.IsNullOrWhiteSpace(rule.Condition) ? null : rule.Condition.Trim();
            ListExpression expression = default;
            ListExpressionException error = default;
            if (condition is not null)
            {
                if (!ListExpression.TryParse(condition, out expression, out error)) { removed.Add(condition); continue; }
                if (expression.Paths.FirstOrDefault(path => !TryResolve(list, path, permissions, out _)) is { } denied) { removed.Add(denied); continue; }
            }
            // A missing style gets all defaults. A value format, a badge and an icon survive only
            // when the rule targets a column.
            var style = rule.Style ?? new(default, default, false, false, null, default); var format = column is not null && Enum.IsDefined(rule.Format) ? rule.Format : ListValueFormat.Default;
            // MaxLength applies only to Thumbnail, defaulting to 30 and clamped to 1..500.
            result.Add(new(column, condition, new(Color(style.Text), Color(style.Background), style.Bold, style.Italic, column is not null && style.Badge is { } badge ? Color(badge) : null, column is not null && Enum.IsDefined(style.Icon) ? style.Icon : ListRuleIcon.None), format, format == ListValueFormat.Thumbnail ? Math.Clamp(rule.MaxLength ?? 30, 1, 500) : null, rule.Enabled, rule.Stop, string.IsNullOrWhiteSpace(rule.Key) || rule.Key.Length > 100 ? null : rule.Key.Trim()));
        }
        return result;
    }
    /// <summary>
    /// Known is rebuilt from the cleaned buttons, then the menu, then the caller's known keys. The
    /// 40-key cap in Keys therefore keeps buttons before menu entries.
    /// </summary>
    private static ListActionsLayout? NormalizeActions(ListActionsLayout? actions)
    {
        if (actions is null) return null;
        var buttonStyle = Enum.IsDefined(actions.ButtonStyle) ? actions.ButtonStyle : ListButtonStyle.IconAndLabel;
        var buttons = Keys(actions.Buttons); var menu = Keys(actions.Menu);
        IReadOnlyList<string> known = [.. buttons, .. menu, .. (actions.Known ?? [])];
        return new(buttons, menu, Keys(known), buttonStyle, actions.RowColumn);
    }
    /// <summary>
    /// Length is tested before trimming, so a key of 100 characters plus padding is dropped.
    /// Deduplication is case-sensitive, and the first 40 keys survive.
    /// </summary>
    internal static List<string> Keys(IReadOnlyList<string>? keys) => (keys ?? []).Where(k => !string.IsNullOrWhiteSpace(k) && k.Length <= 100).Select(k => k.Trim()).Distinct(StringComparer.Ordinal).Take(40).ToList();
    /// <summary>
    /// The result dictionary doubles as the visited set, so cyclic relations end. An entity appears
    /// only if it can be reached through visible entities. Its relations are listed only when their
    /// target is visible.
    /// </summary>
    public ListSchemaDto BuildSchema(ListDefinitionModel list, IReadOnlySet<string> permissions)
    {
        var result = new Dictionary<string, ListEntityDto>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>([list.RootEntity]);
        while (queue.TryDequeue(out var name)) {
            if (result.ContainsKey(name) || !Entities.TryGetValue(name, out var entity) || !Allowed(entity.Permission, permissions)) continue;
            var relations = entity.Relations.Values.Where(r => Entities.TryGetValue(r.TargetEntity, out var target) && Allowed(target.Permission, permissions))
                .Select(r => new ListRelationDto(r.Name, r.LabelKey, r.TargetEntity)).ToList();
            result[name] = new(entity.LabelKey, entity.Fields.Values.Where(f => Allowed(f.Permission, permissions)).Select(f => new ListFieldDto(f.Name, f.LabelKey, f.Type, f.ValuePrefix, f.Format, f.Labels, IsLink(entity, f.Name, permissions)) { Values = f.Values, Aggregates = f.Aggregates }).ToList(), relations);
            foreach (var relation in relations) queue.Enqueue(relation.Target);
        }
        return new(list.Key, list.TitleKey, list.RootEntity, result)
        {
            PanelFilters = list.PanelFilters.Values.Where(f => Allowed(f.Permission, permissions))
                .Select(f => new ListPanelFilterDto("#" + f.Key, f.LabelKey, f.OptionsEndpoint)).ToList(),
            PanelChoices = list.PanelChoices
        };
    }
    /// <summary>
    /// Mirrors LinkOf for a single field, but follows only one relation of this entity. It does not
    /// resolve or check the target's key field.
    /// </summary>
    private bool IsLink(ListEntityModel entity, string field, IReadOnlySet<string> permissions) =>
        (entity.LabelFields?.Contains(field) == true && CardAllowed(entity, permissions)) ||
        (entity.FieldLinks?.GetValueOrDefault(field) is { } link && entity.Relations.TryGetValue(link, out var relation) && Entities.TryGetValue(relation.TargetEntity, out var target) && CardAllowed(target, permissions));
    /// <summary>
    /// A null permission means the item needs no grant.
    /// </summary>
    private static bool Allowed(string? permission, IReadOnlySet<string> permissions) => permission is null || permissions.Contains(permission);
}
