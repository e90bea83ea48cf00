/*
 * Builds the form view shown to users and reconciles stored layout layers with it. Factory turns a
 * form registration and its active custom fields into the base view. Apply overlays a layout layer
 * on that view, and ToLayout turns a view back into a version 2 layer for the editor. Normalize
 * cleans an incoming layer against the factory view and reports field keys it does not know.
 * NormalizeOwn and ApplyOwn do the same for a user's own layer on top of an inherited view,
 * limited to placement, visibility and labels. All members are static and share only the
 * constants, regexes and the empty pin set.
 */
using System.Text.RegularExpressions;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Forms
{
    /// <summary>
    /// Состав формы: заводской вид, наложение слоёв раскладки и их приведение к составу фабрики.
    /// </summary>
    public static partial class FormViewComposer
    {
        /// <summary>
        /// Label key of the synthetic "$custom" section that Factory fills with active custom
        /// fields.
        /// </summary>
        public const string CustomSectionLabelKey = "Forms.Section.Custom";
        /// <summary>
        /// Label key for sections the layer adds. BuiltInNames also accepts it, so an added tab may
        /// use it as its label key.
        /// </summary>
        public const string NewSectionLabelKey = "Forms.Section.New";
        public const string NewTabLabelKey = "Forms.Tab.New";
        /// <summary>
        /// Upper bound on tab pages kept by Tabs and Normalize, applied after duplicate keys are
        /// removed.
        /// </summary>
        public const int MaxTabs = 20;
        /// <summary>
        /// Cut-off for each label string in Labels; MaxTextLength below does the same for element
        /// texts and help in Texts.
        /// </summary>
        private const int MaxLabelLength = 100;
        private const int MaxTextLength = 1000;

        /// <summary>
        /// Copies every registered section and field into DTOs in registration order. Weight is
        /// clamped to 1..6, so 9 becomes 6 and 0 becomes 1.
        /// </summary>
        public static FormViewDto Factory(FormRegistration form, IReadOnlyList<CustomFieldDto> customFields)
        {
            var sections = form.Sections.Select(s => new FormSectionDto(s.Key, s.LabelKey,
                s.Fields.Select(f => new FormFieldDto(f.Key, f.LabelKey, f.Editor, f.Locked, false,
                    false, false, f.Options, null, f.ColumnSpan, f.OptionsEndpoint)
                { Width = f.Width, NewRow = f.NewRow, Joined = f.Joined, Weight = Math.Clamp(f.Weight, 1, 6) }).ToList(),
                null, s.Tab, s.Layout.Clean(), s.Fixed, null)).ToList();
            // Inactive custom fields are left out of the view entirely.
            var customs = customFields.Where(f => f.IsActive).Select(CustomField).ToList();
            // A custom section is added only for forms bound to an entity that have at least one
            // active custom field.
            if (form.EntityKey is not null && customs.Count > 0)
            {
                // Walks back over trailing fixed sections. For A, B(fixed), C(fixed) the loop
                // stops at 1, so custom fields land between A and B. If every section is fixed,
                // they go first.
                var at = sections.Count;
                while (at > 0 && sections[at - 1].Fixed) at--;   // хвост — сводки, поля не закрывают их
                // The custom section goes on the last tab, or on no tab when the form has none.
                sections.Insert(at, new FormSectionDto("$custom", CustomSectionLabelKey, customs, null,
                    form.Tabs.LastOrDefault()?.Key, SectionLayout.Default, false, null));
            }
            var view = new FormViewDto(form.Key, form.TitleKey, form.EntityKey, sections)
            {
                Tabs = form.Tabs.Select(t => new FormTabDto(t.Key, t.LabelKey)).ToList()
            };
            // Pins are checked against the finished view, so custom fields can be pinned and pins
            // to absent keys are dropped.
            return view with { Pinned = Pinned(form.Pinned, Fields(view)) };
        }

        /// Поле доменного справочника состава формы: ключ, вид, обязательность, варианты, подписи и правила.
        public static FormFieldDto CustomField(CustomFieldDto field)
        {
            // The view key comes from CustomFieldKeys.FieldKey, not from the dictionary key
            // itself.
            var key = CustomFieldKeys.FieldKey(field.Key);
            // Any type not listed, including unknown values, gets a plain text editor.
            var editor = field.Type switch
            {
                CustomFieldType.MultiSelect => FormEditor.Checkboxes,
                CustomFieldType.Checkbox => FormEditor.Checkbox,
                CustomFieldType.Tristate => FormEditor.Tristate,
                CustomFieldType.Select or CustomFieldType.Dictionary => FormEditor.Select,
                _ => FormEditor.Text
            };

            // An options endpoint is set only for Dictionary fields that name a dictionary. Select
            // fields rely on their inline options, and the column span is always 1.
            return new FormFieldDto(key, "", editor, field.Required, false, true, field.Required,
                field.Options, field.Labels, 1,
                field.Type == CustomFieldType.Dictionary && field.Dictionary is { } d ? DictionaryNames.OptionsEndpoint(d) : null)
            { Rules = field.Rules };
        }

        /// <summary>
        /// Накладывает слой раскладки на заводской вид. Порядок секций и размещение полей берутся из слоя;
        /// всё, что слой не перечислил, добавляется из фабрики.
        /// </summary>
        public static FormViewDto Apply(FormViewDto factory, ViewLayout? layout, FormViewSource source = 0,
            string? groupName = null)
        {
            // Without a layer, the factory view is returned unchanged apart from source and group
            // name.
            if (layout is null) return factory with { Source = source, GroupName = groupName };

            // ToDictionary throws on repeated keys, so section keys must be unique, and field keys
            // must be unique across all sections.
            var factorySections = factory.Sections.ToDictionary(s => s.Key, StringComparer.Ordinal);
            var factoryFields = factory.Sections.SelectMany(s => s.Fields.Select(f => (f, s.Key)))
                .ToDictionary(x => x.f.Key, StringComparer.Ordinal);

            // Holds every field and element key already placed. A key listed twice in the layer is
            // placed at its first occurrence only and is not re-added from the factory later.
            var used = new HashSet<string>(StringComparer.Ordinal);
            var arranged = new List<Built>();
            // Layers from version 2 on carry NewRow and Joined; older ones fall back to factory
            // values.
            var curated = layout.Version >= 2;

            foreach (var section in layout.Sections)
            {
                // A section key repeated in the layer is skipped along with all its fields.
                if (arranged.Any(r => r.Key == section.Key)) continue;

                // A section the factory lacks is still kept here, labelled with
                // NewSectionLabelKey. Key validation is left to Normalize.
                factorySections.TryGetValue(section.Key, out var known);
                var fields = new List<FormFieldDto>();
                // Состав закреплённого блока слой не меняет.
                foreach (var field in known?.Fixed == true ? [] : (IEnumerable<ViewLayoutField>)section.Fields ?? [])
                {
                    // An element is kept only with a defined kind and a note- key. A Notice keeps
                    // no labels.
                    if (field.Element is { } element)
                    {
                        // Элемент оформления: в составе формы его нет, ключ у него свой.
                        if (Enum.IsDefined(element) && ElementKey().IsMatch(field.Key) && used.Add(field.Key))
                            fields.Add(new FormFieldDto(field.Key, "", FormEditor.Text, false, field.Hidden,
                                false, false, null,
                                element == FormElementKind.Notice ? null : field.Labels, 1, null)
                            { Element = element });
                    }
                    else if (factoryFields.TryGetValue(field.Key, out var found) && used.Add(field.Key))
                        fields.Add(found.Item1 with { Hidden = field.Hidden && !found.Item1.Locked,
                            Labels = field.Labels is { Count: > 0 } ? field.Labels : found.Item1.Labels,
                            ColumnSpan = field.Span is { } span ? Math.Clamp(span, 1, 4) : found.Item1.ColumnSpan,
                            Width = field.Width is { } width && Enum.IsDefined(width) ? width : found.Item1.Width,
                            // На слое старше v2 эти флаги не писались — берутся заводские.
                            NewRow = curated ? field.NewRow : found.Item1.NewRow,
                            Joined = curated ? field.Joined : found.Item1.Joined,
                            Weight = field.Weight is { } weight ? Math.Clamp(weight, 1, 6) : found.Item1.Weight,
                            Help = field.Help is { Count: > 0 } ? field.Help : found.Item1.Help });
                }

                // Label key comes from the factory or falls back to the new-section key. Layout
                // comes from the layer (cleaned), else the factory, else the default. Fixed and
                // FactoryTab always come from the factory.
                arranged.Add(new Built(section.Key, known?.LabelKey ?? NewSectionLabelKey, section.Labels, fields,
                    section.Tab, section.Layout?.Clean() ?? known?.Layout ?? SectionLayout.Default, known?.Fixed ?? false,
                    known?.Tab) { VisibleWhen = section.VisibleWhen });
            }

            // Всё, что слой не перечислил, добавляется из фабрики.
            foreach (var section in factory.Sections)
            {
                // Second pass: factory fields the layer did not place go to the end of their
                // factory section. For example, with S = a, b, c and b moved elsewhere, S ends
                // with a, c after its layer fields. A fixed section gets no layer fields, so it
                // comes back whole in factory order.
                var rest = section.Fields.Where(f => !used.Contains(f.Key)).ToList();
                var at = arranged.FindIndex(r => r.Key == section.Key);
                // Sections the layer omitted are appended after its sections. Non-fixed ones with
                // nothing left are dropped, and fixed ones are kept even when empty.
                if (at >= 0) arranged[at].Fields.AddRange(rest);
                else if (rest.Count > 0 || section.Fixed)
                    arranged.Add(new Built(section.Key, section.LabelKey, null, rest, section.Tab,
                        section.Layout ?? SectionLayout.Default, section.Fixed, section.Tab, FromFactory: true));
            }

            // Tabs must run before sections are built, because the legacy mode sets LegacyTab on
            // each Built and TabOf reads it.
            var tabs = Tabs(factory, layout, arranged);
            var tabKeys = tabs.Select(t => t.Key).ToHashSet(StringComparer.Ordinal);

            // Conditions and pins are checked against factory fields without elements, not against
            // what the layer kept.
            var formFields = Fields(factory);

            // Секция или вкладка с закреплёнными полями условия видимости не получает.
            var sections = arranged.Select(r => new FormSectionDto(r.Key, r.LabelKey, r.Fields, r.Labels, TabOf(r, layout, tabKeys), r.Layout, r.Fixed,
                r.Fields.Any(f => f.Locked) ? null : Condition(r.VisibleWhen, formFields))).ToList();
            // A tab loses its condition when any section resolved onto it holds a locked field;
            // otherwise the condition is validated.
            tabs = tabs.Select(t => t with { VisibleWhen = sections.Any(s => s.Tab == t.Key && s.Fields.Any(f => f.Locked))
                ? null : Condition(t.VisibleWhen, formFields) }).ToList();
            return factory with
            {
                Sections = sections, Source = source, GroupName = groupName, Tabs = tabs,
                Pinned = layout.Pinned is null ? factory.Pinned : Pinned(layout.Pinned, formFields)
            };
        }

        /// <summary>
        /// Intermediate section for Apply. Fields is a mutable list so the second pass can append
        /// to it. Tab is the layer's choice and FactoryTab the factory's. FromFactory marks
        /// sections added in the second pass.
        /// </summary>
        private sealed record Built(string Key, string LabelKey, IReadOnlyDictionary<string, string>? Labels,
            List<FormFieldDto> Fields, string? Tab, SectionLayout Layout, bool Fixed, string? FactoryTab, bool FromFactory = false)
        {
            /// <summary>Вкладка по порядку списка; остаётся только у слоёв старого формата.</summary>
            public string? LegacyTab { get; set; }

            /// <summary>
            /// Raw condition from the layer; it is validated only when the section DTO is built.
            /// </summary>
            public ViewCondition? VisibleWhen { get; init; }
        }

        /// <summary>
        /// Поля вида по ключу, без элементов оформления; при повторе ключа берётся первое.
        /// </summary>
        private static Dictionary<string, FormFieldDto> Fields(FormViewDto view) => view.Sections
            .SelectMany(s => s.Fields).Where(f => f.Element is null).GroupBy(f => f.Key).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        /// <summary>
        /// Условие по полю, которого в составе нет, отбрасывается. Значение обрезается до 200 знаков.
        /// </summary>
        private static ViewCondition? Condition(ViewCondition? condition, IReadOnlyDictionary<string, FormFieldDto> fields)
            => condition?.FieldKey is { } key && fields.ContainsKey(key) && Enum.IsDefined(condition.Operator)
                ? condition with { Value = condition.Operator is ConditionOperator.Empty or ConditionOperator.NotEmpty
                    ? null : condition.Value?.Trim() is { Length: > 200 } v
                        ? v[..200] : condition.Value?.Trim() }
                : null;

        /// Закрепление на слое: ключи, которых в составе нет, отбрасываются; без полей закрепления нет.
        private static PinnedFields? Pinned(PinnedFields? pinned, IReadOnlyDictionary<string, FormFieldDto> fields)
        {
            // Null entries and unknown keys are dropped, repeats keep their first entry, and at
            // most 8 remain. Ten valid distinct keys give the first eight.
            var placed = (pinned?.Fields ?? [])
                .Where(f => f?.Key is { } key && fields.ContainsKey(key)).DistinctBy(f => f.Key).Take(8).ToList();
            // An undefined placement falls back to Before.
            return placed.Count == 0 || pinned is null ? null
                : new PinnedFields(Enum.IsDefined(pinned.Placement) ? pinned.Placement : PinnedPlacement.Before, placed);
        }

        /// <summary>
        /// Вкладки вида: из слоя, если он их несёт; по порядку секций у слоёв старого формата; иначе заводские.
        /// </summary>
        private static List<FormTabDto> Tabs(FormViewDto factory, ViewLayout layout, List<Built> sections)
        {
            // Keeps factory tab keys and tab- keys, without repeats, up to MaxTabs. The label key
            // is the factory tab's key, else the submitted key if it is a built-in name, else
            // NewTabLabelKey. Unknown icons are removed. Conditions are checked later in Apply.
            if (layout.TabPages is { } wanted)
            {
                var known = factory.Tabs.ToDictionary(t => t.Key, StringComparer.Ordinal);
                var names = BuiltInNames(factory);
                return wanted.Where(t => t?.Key is not null && (known.ContainsKey(t.Key) || AddedTabKey().IsMatch(t.Key)))
                    .DistinctBy(t => t.Key).Take(MaxTabs).Select(t => new FormTabDto(t.Key,
                        known.TryGetValue(t.Key, out var old) ? old.LabelKey
                        : t.LabelKey is { } key && names.Contains(key) ? key : NewTabLabelKey, t.Labels,
                        FormIcons.IsKnown(t.Icon) ? t.Icon : null, t.VisibleWhen)).ToList();
            }
            // Old-format layers get one tab per arranged section, numbered tab-1, tab-2 and so on
            // in section order, using the section's label key and labels.
            if (layout.Tabs)
            {
                var n = 0;
                foreach (var section in sections) section.LegacyTab = $"tab-{++n}";
                return sections.Select(s => new FormTabDto(s.LegacyTab!, s.LabelKey, s.Labels)).ToList();
            }
            // Copies the factory tabs so later edits do not touch the factory list.
            return [.. factory.Tabs];
        }

        /// <summary>
        /// A legacy tab always wins. With tab pages, a layer section uses only its own tab, and no
        /// tab means none; otherwise it falls back to the factory tab. The result must be among the
        /// built tabs, else null.
        /// </summary>
        private static string? TabOf(Built section, ViewLayout layout, HashSet<string> tabs) =>
            section.LegacyTab ?? (((layout.TabPages is not null && !section.FromFactory) ? section.Tab : section.Tab ?? section.FactoryTab) is { } own && tabs.Contains(own) ? own : null);

        /// <summary>
        /// Состав вида в виде слоя раскладки — для редактора раскладки.
        /// </summary>
        public static ViewLayout ToLayout(FormViewDto view) => new(view.Key, view.Sections
            .Select(s => new ViewLayoutSection(s.Key,
                s.Fields.Select(f => new ViewLayoutField(f.Key, f.Hidden,
                    // Свои подписи добавленного поля живут в справочнике, не на слое.
                    f.IsCustom ? null : f.Labels, Span: f.ColumnSpan,
                    Width: f.Width, NewRow: f.NewRow, Joined: f.Joined,
                    Weight: f.Weight, Element: f.Element, Help: f.Help)).ToList(), s.Labels, s.Tab, s.Layout,
                s.VisibleWhen)).ToList(),
            2, false,
            view.Tabs.Select(t => new ViewLayoutTab(t.Key, t.Labels, t.LabelKey, t.Icon, t.VisibleWhen)).ToList(),
            view.Pinned ?? NoPinned);

        /// <summary>
        /// Приводит слой к составу фабрики. Неизвестные поля отбрасываются и возвращаются отдельным списком.
        /// </summary>
        public static (ViewLayout Layout, IReadOnlyList<string> Unknown) Normalize(FormViewDto factory, ViewLayout layout)
        {
            // This lookup includes design elements so their keys do not count as unknown. The next
            // one excludes them for conditions and pins.
            var factoryFields = factory.Sections.SelectMany(s => s.Fields).ToDictionary(f => f.Key, StringComparer.Ordinal);
            var knownFields = Fields(factory);     // поля для условий и закрепления — без элементов оформления
            var factorySections = factory.Sections.ToDictionary(s => s.Key, StringComparer.Ordinal);
            var unknown = new List<string>();
            var sections = new List<ViewLayoutSection>();
            var sectionKeys = new HashSet<string>(StringComparer.Ordinal);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            List<ViewLayoutTab>? tabPages = null;

            // Tab pages are filtered as in Apply. Factory tabs never keep a submitted label key,
            // and conditions are validated here.
            if (layout.TabPages is { } pages)
            {
                var factoryTabs = factory.Tabs.Select(t => t.Key).ToHashSet(StringComparer.Ordinal);
                var names = BuiltInNames(factory);
                tabPages = pages.Where(t => t?.Key is not null && (factoryTabs.Contains(t.Key) || AddedTabKey().IsMatch(t.Key)))
                    .DistinctBy(t => t.Key).Take(MaxTabs)
                    .Select(t => new ViewLayoutTab(t.Key,
                        Labels(t.Labels),
                        // Заводской вкладке свой ключ подписи не принимается.
                        factoryTabs.Contains(t.Key) || t.LabelKey is not { } key || !names.Contains(key) ? null : key,
                        FormIcons.IsKnown(t.Icon) ? t.Icon : null, Condition(t.VisibleWhen, knownFields))).ToList();
            }
            // The legacy tab mode survives only when the layer has no tab pages.
            var legacy = tabPages is null && layout.Tabs;
            // With tab pages, a section tab must be among the cleaned pages; without them it must
            // be a factory tab.
            var keepable = tabPages is not null ? tabPages.Select(t => t.Key).ToHashSet(StringComparer.Ordinal) : null;
            foreach (var section in layout.Sections ?? [])
            {
                var key = section?.Key ?? "";
                factorySections.TryGetValue(key, out var known);
                // Skips null sections, keys that are neither factory keys nor custom- keys, and
                // repeated keys. A null key becomes "", which matches neither.
                if (section is null || !(known is not null || NewSectionKey().IsMatch(key)) || !sectionKeys.Add(key)) continue;

                var fields = new List<ViewLayoutField>();
                foreach (var field in section.Fields ?? [])
                {
                    // Rejected elements are dropped without being reported as unknown, because of
                    // the continue below. This covers elements in fixed sections, undefined kinds,
                    // bad keys and repeats.
                    if (field?.Element is { } element)
                    {
                        // блок закреплён — состав выложен в коде
                        if (known?.Fixed is not true && Enum.IsDefined(element)
                            && ElementKey().IsMatch(field.Key ?? "") && placed.Add(field.Key!))
                            fields.Add(new ViewLayoutField(field.Key!, field.Hidden, element == FormElementKind.Notice ? null : Texts(field.Labels),
                                Span: null, Width: null, NewRow: false, Joined: false, Weight: null, Element: element, Help: null));
                        continue;
                    }
                    // Only missing or unknown field keys are reported, with "" standing for a null
                    // key.
                    if (field?.Key is null || !factoryFields.TryGetValue(field.Key, out var kf)) { unknown.Add(field?.Key ?? ""); continue; }
                    // Known fields in a fixed section and repeats are dropped without being
                    // reported. Custom fields lose labels. Absent span, width or weight stay null
                    // so Apply falls back to factory values.
                    if (known?.Fixed is not true && placed.Add(field.Key))
                        fields.Add(new ViewLayoutField(field.Key, field.Hidden && !kf.Locked,
                            kf.IsCustom ? null : Labels(field.Labels),
                            field.Span is { } span ? Math.Clamp(span, 1, 4) : null,
                            Width: field.Width is { } width && Enum.IsDefined(width) ? width : null,
                            NewRow: field.NewRow, Joined: field.Joined,
                            Weight: field.Weight is { } weight ? Math.Clamp(weight, 1, 6) : null,
                            Element: null, Help: Texts(field.Help)));
                }
                var wanted = section.Tab;
                sections.Add(new ViewLayoutSection(key, fields, Labels(section.Labels),
                    wanted is not null && (keepable?.Contains(wanted) ?? factory.Tabs.Any(t => t.Key == wanted)) ? wanted : null,
                    section.Layout?.Clean(), Condition(section.VisibleWhen, knownFields)));
            }
            // Stored version is clamped to 1..2, so 0 becomes 1 and 5 becomes 2.
            var curated = Math.Clamp(layout.Version, 1, 2);
            // Absent pins stay null and inherit the factory pins. Pins given but all invalid
            // become the empty set, so an explicit clear is kept.
            return (new ViewLayout(factory.Key, sections, curated, legacy && tabPages is null,
                tabPages, layout.Pinned is not null ? Pinned(layout.Pinned, knownFields) ?? NoPinned : null), unknown);
        }

        /// <summary>
        /// Свой слой пользователя поверх наследуемого вида: только размещение и видимость полей в незакреплённых
        /// секциях родителя.
        /// </summary>
        public static ViewLayout NormalizeOwn(FormViewDto factory, FormViewDto inherited, ViewLayout layout)
        {
            // Runs full normalization, then keeps only sections the inherited view has as
            // non-fixed. This drops added custom- sections. Section labels, tabs, layout and
            // conditions are removed, as are span, width, weight and help.
            var own = Normalize(factory, layout).Layout;
            var sections = inherited.Sections.Where(s => !s.Fixed).Select(s => s.Key).ToHashSet(StringComparer.Ordinal);
            return new ViewLayout(factory.Key, own.Sections
                .Where(s => sections.Contains(s.Key))
                .Select(s => new ViewLayoutSection(s.Key, s.Fields.Select(f => new ViewLayoutField(f.Key, f.Hidden,
                    f.Element is null ? f.Labels : null, Span: null, Width: null, NewRow: false, Joined: false,
                    Weight: null, Element: f.Element, Help: null)).ToList(), null, null, null, null))
                .ToList(), 2, false, null, null);
        }

        /// <summary>
        /// Свой слой поверх наследуемого вида: поля слоя встают первыми в своих секциях, остальные — за ними.
        /// </summary>
        public static FormViewDto ApplyOwn(FormViewDto inherited, ViewLayout own)
        {
            // These dictionaries throw on repeated section or field keys in the inherited view.
            var sections = inherited.Sections.ToDictionary(s => s.Key, StringComparer.Ordinal);
            var known = inherited.Sections.SelectMany(s => s.Fields).ToDictionary(f => f.Key, StringComparer.Ordinal);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            var arranged = inherited.Sections.ToDictionary(s => s.Key, _ => new List<FormFieldDto>(), StringComparer.Ordinal);
            foreach (var section in own.Sections)
            {
                // Sections missing from the inherited view or fixed there are ignored.
                if (!sections.TryGetValue(section.Key, out var target) || target.Fixed) continue;
                foreach (var field in section.Fields)
                {
                    // A field may be moved into another non-fixed section. Only its first
                    // placement counts, and unknown keys are skipped.
                    if (!known.TryGetValue(field.Key, out var origin) || !placed.Add(field.Key)) continue;
                    // Label overrides apply only to built-in fields, never to custom fields or
                    // elements.
                    arranged[section.Key].Add(origin with { Hidden = field.Hidden && !origin.Locked,
                        Labels = !origin.IsCustom && origin.Element is null && field.Labels is { Count: > 0 } ? field.Labels : origin.Labels });
                }
            }
            // Everything not placed follows in inherited order, so fixed sections keep their full
            // content.
            foreach (var section in inherited.Sections)
                arranged[section.Key].AddRange(section.Fields.Where(f => !placed.Contains(f.Key)));

            // The result is marked as the user's own view, and the group name is cleared.
            return inherited with { Sections = inherited.Sections.Select(s => s with { Fields = arranged[s.Key] }).ToList(),
                Source = FormViewSource.Own, GroupName = null };
        }

        /// <summary>
        /// Cleans texts through CustomFieldService.CleanLabels, then cuts each value to
        /// MaxTextLength; a null result stays null.
        /// </summary>
        private static Dictionary<string, string>? Texts(IReadOnlyDictionary<string, string>? texts)
        {
            var clean = CustomFieldService.CleanLabels(texts);
            return clean?.ToDictionary(p => p.Key, p => p.Value.Length > MaxTextLength ? p.Value[..MaxTextLength] : p.Value);
        }

        /// <summary>
        /// Заводские ключи подписей секций и вкладок, а также ключ подписи новой секции.
        /// </summary>
        private static HashSet<string> BuiltInNames(FormViewDto factory) =>
            factory.Sections.Select(s => s.LabelKey).Concat(factory.Tabs.Select(t => t.LabelKey))
                .Append(NewSectionLabelKey).ToHashSet(StringComparer.Ordinal);

        /// <summary>
        /// Same as Texts, but cuts each value to MaxLabelLength.
        /// </summary>
        private static Dictionary<string, string>? Labels(IReadOnlyDictionary<string, string>? labels)
        {
            var clean = CustomFieldService.CleanLabels(labels);
            return clean?.ToDictionary(p => p.Key, p => p.Value.Length > MaxLabelLength ? p.Value[..MaxLabelLength] : p.Value);
        }

        /// <summary>Ключ добавленной секции.</summary>
        [GeneratedRegex(@"^custom-[a-z0-9-]{1,40}$")]
        private static partial Regex NewSectionKey();

        /// <summary>Ключ добавленной вкладки.</summary>
        [GeneratedRegex(@"^tab-[a-z0-9-]{1,40}$")]
        private static partial Regex AddedTabKey();

        /// <summary>Ключ своего блока оформления.</summary>
        [GeneratedRegex(@"^note-[a-z0-9-]{1,40}$")]
        private static partial Regex ElementKey();

        /// <summary>
        /// Empty pin set. As a non-null layer value it clears pins instead of inheriting them.
        /// </summary>
        private static readonly PinnedFields NoPinned = new(PinnedPlacement.Before, []);
    }
}
