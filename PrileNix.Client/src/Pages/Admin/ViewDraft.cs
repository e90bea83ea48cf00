using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Localization;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// A form's working layout: sections with their fields, each field a
/// column span. Everything here is a copy — nothing changes until the page saves.
/// </summary>
public sealed class ViewDraft
{
    /// <summary>
    /// The key of the form the draft lays out.
    /// </summary>
    public required string FormKey { get; init; }

    /// <summary>
    /// The sections, in order.
    /// </summary>
    public List<DraftSection> Sections { get; } = [];

    /// <summary>
    /// The sub-objects the view is pinned beside.
    /// </summary>
    public List<DraftPinned> Pinned { get; } = [];

    /// <summary>Where the pinned sub-objects sit beside the view.</summary>
    public PinnedPlacement PinnedPlacement { get; set; }

    /// <summary>
    /// The tabs the bare sections are grouped into — empty until the view grows beyond one.
    /// </summary>
    public List<DraftTab> Tabs { get; } = [];

    /// <summary>
    /// Adds a note to a section.
    /// </summary>
    /// <param name="section">The section the note is added to.</param>
    /// <param name="kind">The kind of note.</param>
    public void AddElement(DraftSection section, FormElementKind kind)
    {
        // Note keys are numbered across every section, not just this one, so they stay unique in
        // the whole draft. The first free number is taken and gaps are reused. With note-2 and
        // note-3 present, the new note is note-1.
        var number = 1;
        while (Sections.Any(s => s.Fields.Any(f => f.Field.Key == $"note-{number}"))) number++;

        // A note starts with an empty label and a Text editor. Element is what marks it as a note
        // rather than a data field.
        section.Fields.Add(new DraftField
        {
            Field = new FormFieldDto($"note-{number}", "", FormEditor.Text, false, false, false, false) { Element = kind },
        });
    }

    /// <summary>
    /// Appends a new section, placed in the last tab.
    /// </summary>
    /// <param name="labelKey">The base key the new section is translated under.</param>
    public DraftSection AddSection(string labelKey)
    {
        // Takes the first free number, filling gaps. The custom- prefix is what
        // DraftSection.IsAdded tests, so it must stay in step with that check.
        var number = 1;
        while (Sections.Any(s => s.Key == $"custom-{number}")) number++;
        // With no tabs the key is null, and the section sits on a single-page view.
        var tab = Tabs.LastOrDefault()?.Key;

        var section = new DraftSection { Key = $"custom-{number}", LabelKey = labelKey, Tab = tab };
        Sections.Add(section);
        return section;
    }

    /// <summary>
    /// Appends a new tab.
    /// </summary>
    public DraftTab AddTab()
    {
        // Takes the first free tab number, so the keys of removed tabs are reused.
        var number = 1;
        while (Tabs.Any(t => t.Key == $"tab-{number}")) number++;

        // Every new tab shares the one label key and is told apart only by its own titles.
        var tab = new DraftTab { Key = $"tab-{number}", LabelKey = NewTabLabelKey };
        Tabs.Add(tab);
        return tab;
    }

    /// <summary>
    /// Breaks the sections into one tab each — the layout simple views start in.
    /// </summary>
    public void TabPerSection()
    {
        // This throws away every existing tab, including its icon and condition, and numbers the
        // new tabs again from tab-1. With no sections, the draft ends up with no tabs.
        Tabs.Clear();
        var n = 0;
        foreach (var section in Sections)
        {
            // The prefix ++ makes the first tab tab-1. The titles go through ToLabels and back
            // into a new LanguageTexts, so editing the tab's titles later leaves the section's
            // titles alone. Blank titles are dropped along the way.
            var tab = new DraftTab { Key = $"tab-{++n}", LabelKey = section.LabelKey, Labels = LanguageTexts.From(section.Labels.ToLabels()) };
            Tabs.Add(tab);
            section.Tab = tab.Key;
        }
    }

    /// <summary>
    /// Whether a tab can be removed — only an emptied one.
    /// </summary>
    /// <param name="tab">The tab.</param>
    public bool CanRemove(DraftTab tab) => Sections.All(s => s.Tab != tab.Key);

    /// <summary>
    /// Moves a field before another in a section — or to the end when there is none.
    /// </summary>
    /// <param name="field">The field.</param>
    /// <param name="target">The section the field lands in.</param>
    /// <param name="before">The field it goes before, or null for the end.</param>
    public void MoveBefore(DraftField field, DraftSection target, DraftField? before)
    {
        // A field dropped back on itself has nowhere to go.
        if (field == before || target.Fixed) return;

        // Take the field out of every section before reading the index of `before`, so a move
        // within one section lands in the right slot. If the field sat ahead of `before` in the
        // same section, looking up the index first would put it one place too far down. Remove
        // simply returns false in the sections that never held the field.
        foreach (var section in Sections) section.Fields.Remove(field);
        // A `before` that is not in the target (IndexOf gives -1) is treated like null, so the
        // field is appended at the end.
        var index = before is null ? -1 : target.Fields.IndexOf(before);
        target.Fields.Insert(index < 0 ? target.Fields.Count : index, field);
    }

    /// <summary>
    /// Takes a section up and down the page, under the tab it lands in.
    /// </summary>
    public void MoveBefore(DraftSection section, DraftSection before)
    {
        // This guard is needed, not just a shortcut. Removing the section and then looking for
        // itself would give -1, and Insert(-1) throws. For the same reason, `before` must be in
        // Sections.
        if (section == before) return;

        // Remove first, so the index read next is the slot in the shortened list, which is where
        // the section should go.
        Sections.Remove(section);
        Sections.Insert(Sections.IndexOf(before), section);
        // The moved section takes the tab of its new neighbour, so crossing into another tab
        // regroups it there.
        section.Tab = before.Tab;
    }

    /// <summary>
    /// Moves a field to a section — without a drag there is no dropping it anywhere else.
    /// </summary>
    /// <param name="field">The field.</param>
    /// <param name="target">The section it moves to.</param>
    public void Move(DraftField field, DraftSection target)
    {
        foreach (var section in Sections) section.Fields.Remove(field);
        target.Fields.Add(field);
    }

    public const string NewTabLabelKey = "Forms.Tab.New";

    /// <summary>
    /// Turns a saved view into a draft.
    /// </summary>
    public static ViewDraft From(FormViewDto view)
    {
        var draft = new ViewDraft { FormKey = view.Key };
        // Tabs are loaded before the sections, because each section's tab is checked against them
        // below. A section naming a tab that is not in the view falls back to null.
        draft.Tabs.AddRange(view.Tabs.Select(t => new DraftTab { Key = t.Key, LabelKey = t.LabelKey, Labels = LanguageTexts.From(t.Labels), Icon = t.Icon, Condition = DraftCondition.From(t.VisibleWhen) }));
        // A view saved without pinned sub-objects opens with the placement Right.
        draft.PinnedPlacement = view.Pinned?.Placement ?? PinnedPlacement.Side;
        draft.Pinned.AddRange((view.Pinned?.Fields ?? []).Select(p => new DraftPinned { Key = p.Key, Editable = p.Editable }));
        foreach (var section in view.Sections)
        {
            var layout = section.Layout ?? SectionLayout.Default;
            var draftSection = new DraftSection
            {
                Key = section.Key,
                LabelKey = section.LabelKey,
                Fixed = section.Fixed,
                Tab = section.Tab is { } t && draft.Tabs.Any(x => x.Key == t) ? t : null,
                Columns = layout.Columns,
                Arrangement = layout.Arrangement,
                Width = layout.Width,
                Collapsed = layout.Collapsed,
                Labels = LanguageTexts.From(section.Labels),
                LabelPosition = layout.Labels,
                LabelWidth = layout.LabelWidth,
                Tone = layout.Tone,
                Condition = DraftCondition.From(section.VisibleWhen),
            };
            // A field saved with no width opens as Grow, the same default a new DraftField has.
            draftSection.Fields.AddRange(section.Fields.Select(f => new DraftField
            {
                Field = f,
                Hidden = f.Hidden,
                // Advanced stores are read from the fields themselves, not from this page's language list.
                Labels = f.IsCustom ? new LanguageTexts() : LanguageTexts.From(f.Labels),
                Span = f.ColumnSpan,
                FlowWidth = f.Width ?? FieldWidth.Grow,
                NewRow = f.NewRow,
                Joined = f.Joined,
                Weight = f.Weight,
                Help = LanguageTexts.From(f.Help),
            }));
            draft.Sections.Add(draftSection);
        }
        return draft;
    }

    /// <summary>
    /// The draft as the overlay the form is saved as.
    /// </summary>
    public ViewLayout ToLayout()
    {
        // A locked field is never saved as hidden, whatever the draft holds. Custom fields send
        // null titles here, because their texts were never loaded into the draft.
        return new ViewLayout(FormKey,
            Sections.Select(s => new ViewLayoutSection(s.Key, s.Fields.Select(f => new ViewLayoutField(
                f.Field.Key, f.Hidden && !f.Field.Locked, f.Field.IsCustom ? null : f.Labels.ToLabels(), f.Span, f.FlowWidth, f.NewRow, f.Joined,
                f.Weight, f.Field.Element, f.Help.ToLabels())).ToList(), s.Labels.ToLabels(), s.Tab, s.Layout, s.Condition.ToCondition())).ToList(), 2, false,
            TabPages: Tabs.Select(t => new ViewLayoutTab(t.Key, t.Labels.ToLabels(), t.LabelKey, t.Icon, t.Condition.ToCondition())).ToList(), Pinned: PinnedFields);
    }

    /// <summary>
    /// The pinned sub-objects to save beside the view.
    /// </summary>
    private PinnedFields PinnedFields =>
        new PinnedFields(PinnedPlacement, Pinned.Select(p => new PinnedField(p.Key, p.Editable)).ToList());

    /// <summary>
    /// The draft on the view it came from, as the form is saved.
    /// </summary>
    public FormViewDto ToView(FormViewDto template) => template with
    {
        Sections = Sections.Select(s => new FormSectionDto(
            s.Key, s.LabelKey,
            s.Fields.Select(f => f.Field with
            {
                Hidden = f.Hidden && !f.Field.Locked,
                Labels = f.Field.IsCustom ? f.Field.Labels : f.Labels.ToLabels(),
                ColumnSpan = f.Span, Width = f.FlowWidth, NewRow = f.NewRow, Joined = f.Joined,
                Weight = f.Weight, Help = f.Help.ToLabels(),
            }).ToList(),
            s.Labels.ToLabels(),
            s.Tab,
            s.Layout,
            s.Fixed,
            s.Condition.ToCondition())).ToList(),
        Tabs = Tabs.Select(t => new FormTabDto(t.Key, t.LabelKey, t.Labels.ToLabels(), t.Icon, t.Condition.ToCondition())).ToList(),
        // No sub-object pinned — the view saves none.
        Pinned = Pinned.Count == 0 ? null : PinnedFields,
    };

    /// <summary>
    /// Moves an item one step up or down in its list.
    /// </summary>
    public static void Shift<T>(List<T> items, T item, int offset)
    {
        // An item not in the list (index -1), or a step that would leave the list, changes
        // nothing. In a list of 3, shifting the last item by +1 gives target 3 and is ignored.
        // Shifting it by -1 removes it and inserts it at 1.
        var index = items.IndexOf(item);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= items.Count) return;

        items.RemoveAt(index);
        items.Insert(target, item);
    }
}

/// <summary>One section being drafted.</summary>
public sealed class DraftSection
{
    /// <summary>The section key.</summary>
    public required string Key { get; init; }

    /// <summary>Whether the section was added from this page (as opposed to being a system one).</summary>
    public bool IsAdded => Key.StartsWith("custom-", StringComparison.Ordinal);

    /// <summary>Whether the section's fields stay where they are.</summary>
    public bool Fixed { get; init; }

    /// <summary>
    /// The section's title in each language.
    /// </summary>
    public LanguageTexts Labels { get; init; } = new();

    /// <summary>The section's own part of its title's key, and that of its help behind the tooltip.</summary>
    public required string LabelKey { get; init; }

    /// <summary>How many columns the section's fields are laid over.</summary>
    public int Columns { get; set; } = 2;

    /// <summary>How the fields are laid out within the section.</summary>
    public SectionArrangement Arrangement { get; set; }

    /// <summary>How wide the section is on the page.</summary>
    public SectionWidth Width { get; set; }

    /// <summary>Whether the section starts collapsed.</summary>
    public bool Collapsed { get; set; }

    /// <summary>Where the section's labels sit against its fields.</summary>
    public FieldLabelPosition LabelPosition { get; set; }

    /// <summary>How wide a field's label gets.</summary>
    public LabelWidth LabelWidth { get; set; } = LabelWidth.Medium;

    /// <summary>How the section stands out on the page.</summary>
    public SectionTone Tone { get; set; }

    /// <summary>Whether the section holds a field that cannot be hidden.</summary>
    public bool HasRequired => Fields.Any(f => f.Field.Locked);

    /// <summary>The tab the section sits under — absent on a view with one page.</summary>
    public string? Tab { get; set; }

    /// <summary>When the section shows.</summary>
    public DraftCondition Condition { get; init; } = new();

    /// <summary>The section's layout, as the overlay holds it.</summary>
    public SectionLayout Layout => new SectionLayout(Columns, Arrangement, Width, Collapsed, LabelPosition, LabelWidth, Tone).Clean();

    /// <summary>
    /// The fields placed in the section — their order is their place on the view.
    /// </summary>
    public List<DraftField> Fields { get; } = [];
}

/// <summary>One field in a section being drafted.</summary>
public sealed class DraftField
{
    /// <summary>The field.</summary>
    public required FormFieldDto Field { get; init; }

    /// <summary>Whether this is a form element (a note and the like) rather than a data field.</summary>
    public bool IsElement => Field.Element is not null;

    /// <summary>
    /// The field's title in each language.
    /// </summary>
    public LanguageTexts Labels { get; init; } = new();

    /// <summary>Whether the field is hidden from the view.</summary>
    public bool Hidden { get; set; }

    /// <summary>How many columns of its section's grid the field spans.</summary>
    public int Span { get; set; } = 1;

    /// <summary>The field's width among its neighbours.</summary>
    public FieldWidth FlowWidth { get; set; } = FieldWidth.Grow;

    /// <summary>Whether the field starts a row of its own.</summary>
    public bool NewRow { get; set; }

    /// <summary>Whether the field runs on from the one before it.</summary>
    public bool Joined { get; set; }

    /// <summary>The field's share of the row when its neighbours share it.</summary>
    public int Weight { get; set; } = 1;

    /// <summary>
    /// The field's help in each language — shown beside it.
    /// </summary>
    public LanguageTexts Help { get; init; } = new();
}

/// <summary>One language's text for each language the store runs in, edited as a set.</summary>
public sealed class LanguageTexts
{
    /// <summary>The texts by language code.</summary>
    public Dictionary<string, string> Values { get; } = SupportedCultures.All.ToDictionary(l => l, _ => (string?)null);

    /// <summary>
    /// Turns a language set into one these texts show.
    /// </summary>
    public static LanguageTexts From(IReadOnlyDictionary<string, string>? labels)
    {
        // Only the languages in SupportedCultures are kept, and any other code is dropped
        // silently. A null set leaves every language empty.
        var texts = new LanguageTexts();
        foreach (var (code, value) in labels ?? new Dictionary<string, string>())
            if (texts.Values.ContainsKey(code)) texts.Values[code] = value;
        return texts;
    }

    /// <summary>
    /// Turns these texts into a language set, or null when there is none.
    /// </summary>
    public Dictionary<string, string>? ToLabels()
    {
        // Blank or whitespace-only texts are dropped and the rest are trimmed. { "en": " Name ",
        // "de": "  " } becomes { "en": "Name" }.
        var set = Values.Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .ToDictionary(p => p.Key, p => p.Value!.Trim());
        // An empty set comes back as null, so a block with no texts is saved with no label set at
        // all.
        return set.Count > 0 ? set : null;
    }
}

/// <summary>One tab being drafted.</summary>
public sealed class DraftTab
{
    /// <summary>The tab key.</summary>
    public required string Key { get; init; }
    /// <summary>The tab's title in each language.</summary>
    public LanguageTexts Labels { get; init; } = new();
    /// <summary>The key the tab's title is translated under.</summary>
    public required string LabelKey { get; init; }
    /// <summary>The tab's icon, or null for none.</summary>
    public string? Icon { get; set; }
    /// <summary>When the tab shows.</summary>
    public DraftCondition Condition { get; init; } = new();
}

/// <summary>A sub-object being pinned beside the view.</summary>
public sealed class DraftPinned
{
    /// <summary>The sub-object's key.</summary>
    public required string Key { get; init; }
    /// <summary>Whether the visitor can change the pinned sub-object.</summary>
    public bool Editable { get; set; }
}

/// <summary>When a block on the view shows, as the page drafts it.</summary>
public sealed class DraftCondition
{
    /// <summary>The field the condition reads.</summary>
    public string FieldKey { get; set; } = "";
    /// <summary>How the read value is compared.</summary>
    public ConditionOperator Operator { get; set; }
    /// <summary>The value it is compared against — empty for the operators that take none.</summary>
    public string? Value { get; set; }

    /// <summary>
    /// The condition a saved view carries for a block, or a blank one.
    /// </summary>
    /// <param name="condition">The block's condition.</param>
    public static DraftCondition From(ViewCondition? condition) => condition is null
        ? new DraftCondition()
        : new DraftCondition { FieldKey = condition.FieldKey, Operator = condition.Operator, Value = condition.Value };

    /// <summary>
    /// The condition to save — none when the field is empty, which switches it off.
    /// </summary>
    public ViewCondition? ToCondition() => string.IsNullOrEmpty(FieldKey) ? null : new ViewCondition(FieldKey, Operator, Value);
}

/// <summary>Preview-only payload for advanced-field conditions.</summary>
public sealed class PreviewModel : IHasCustomFields
{
    /// <inheritdoc />
    public Dictionary<string, string> CustomFields { get; set; } = [];
}
