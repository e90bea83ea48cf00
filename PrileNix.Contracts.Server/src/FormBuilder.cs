using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>Fluent builder that fills a <see cref="FormRegistration"/>'s sections.</summary>
public sealed class FormBuilder(FormRegistration registration)
{
    /// <summary>
    /// This is null before the first Section(...) and after FixedSection(...). Field and Layout
    /// throw while it is null.
    /// </summary>
    FormSectionRegistration? _current;
    int? _row; // row number of the current section's last field, when the fields give one
    string? _tab; // tab for the next Section(...), or null for "above the tabs" (fixed/above sections)

    /// <summary>
    /// Declares a top-level tab. Call per tab, in order. Every subsequent <see cref="Section"/> joins the
    /// current tab unless <see cref="AboveTabs"/> is called first. If none are ever declared the form
    /// stays flat.
    /// </summary>
    public FormBuilder Tab(string key, string labelKey)
    {
        // Tab keys must be unique per form. The check runs before Add, so a rejected tab leaves
        // both Tabs and _tab unchanged.
        if (registration.Tabs.Any(t => t.Key == key))
        {
            throw new InvalidOperationException($"Tab '{key}' is registered twice.");
        }
        registration.Tabs.Add(new FormTabRegistration(key, labelKey));
        // Later sections join this tab until another Tab(...) or AboveTabs() call.
        _tab = key;
        return this;
    }

    /// <summary>
    /// Pins a field to the primary-header band above the tabs (e.g. the product's <c>SKU</c>). Both Products
    /// and Parametric call this for <c>SKU</c>, so they share one instance — deterministic, no "first writer
    /// wins". <paramref name="editable"/> adds a one-click overlay editor; <paramref name="placement"/> is
    /// where the band sits (above, or the right side of, the tab nav). Last call wins.
    /// </summary>
    public FormBuilder Pin(string key, bool editable = false, PinnedPlacement placement = PinnedPlacement.Before)
    {
        // Pinning a key again removes its old entry and appends the new one at the end. For
        // example, pinning A, then B, then A again gives the order B, A, and the last call's
        // editable flag applies. When nothing is pinned yet, others is null and a new list is
        // started.
        var others = registration.Pinned?.Fields.Where(f => f.Key != key).ToList();
        var fields = others ?? [];
        fields.Add(new PinnedField(key, editable));
        // Placement applies to the whole band, so the latest call's placement replaces the
        // placement of every pinned field.
        registration.Pinned = new PinnedFields(placement, fields);
        return this;
    }

    /// <summary>
    /// Subsequent sections render above the tab nav — shared/structural content (Properties, Pricing) that
    /// stays visible whichever tab is open.
    /// </summary>
    public FormBuilder AboveTabs()
    {
        _tab = null;
        return this;
    }

    /// <summary>
    /// Adds a section marked with <see cref="FormSectionRegistration.Fixed"/> so the client sizes it independently
    /// of its tab's columns. It joins the current tab (or none after <see cref="AboveTabs"/>) and takes no fields;
    /// call <see cref="Section"/> before adding more fields.
    /// </summary>
    public FormBuilder FixedSection(
        string key,
        string labelKey,
        SectionWidth width = SectionWidth.Full,
        bool collapsed = false)
    {
        // Clearing _current makes a following Field(...) throw instead of adding to the section
        // opened earlier.
        _current = null;
        registration.Sections.Add(new FormSectionRegistration(key, labelKey)
        {
            Tab = _tab,
            Fixed = true,
            Layout = SectionLayout.Default with { Width = width, Collapsed = collapsed },
        });
        return this;
    }

    /// <summary>
    /// Sets the <b>current section's</b> rendering: cards per row, the picker's display mode, and an initial
    /// width/collapsed state (still changeable in the constructor). Call on the section you just opened. Omitting
    /// it leaves the default 2-column full-width, expanded grid.
    /// </summary>
    public FormBuilder Layout(
        int columns = 2,
        SectionArrangement arrangement = SectionArrangement.Grid,
        SectionWidth width = SectionWidth.Full,
        bool collapsed = false,
        FieldLabelPosition labels = FieldLabelPosition.Top,
        LabelWidth labelWidth = LabelWidth.Medium)
    {
        if (_current is null)
        {
            throw new InvalidOperationException("Call Section(...) before setting its layout.");
        }
        // This replaces the current section's whole layout, including any earlier Layout(...)
        // call. The tone is reset to Neutral.
        _current.Layout = new SectionLayout(columns, arrangement, width, collapsed, labels, labelWidth, SectionTone.Neutral).Clean();
        return this;
    }

    /// <summary>
    /// Marks this form as having a custom-fields page (generated from its entity) — the client shows a
    /// customization toggle and embeds that panel.
    /// </summary>
    public FormBuilder WithPage()
    {
        registration.HasPage = true;
        return this;
    }

    /// <summary>Starts a new section.</summary>
    public FormBuilder Section(string key, string labelKey)
    {
        // The tab is captured when the section is created. A later Tab(...) call does not move
        // this section.
        _current = new FormSectionRegistration(key, labelKey) { Tab = _tab };
        _row = null;
        registration.Sections.Add(_current);
        return this;
    }

    /// <summary>
    /// <paramref name="weight"/> — a relative column weight within its row (1 = equal, 2 = twice a neighbour),
    /// clamped to 1–6. <paramref name="row"/> (or <paramref name="order"/>) numbers the field's row in its
    /// section: a field whose number differs from the previous field's starts a new row.
    /// </summary>
    public FormBuilder Field(
        string key,
        string labelKey,
        FormEditor editor = FormEditor.Auto,
        bool locked = false,
        IReadOnlyList<FormOptionDto>? options = null,
        int span = 1,
        string? optionsEndpoint = null,
        FieldWidth? width = null,
        bool newRow = false,
        bool joinPrevious = false,
        int weight = 1,
        bool required = false,
        int? row = null,
        int? order = null)
    {
        if (_current is null)
        {
            throw new InvalidOperationException("Call Section(...) before adding fields.");
        }
        var number = row ?? order;
        newRow |= number is not null && _row is not null && number != _row;
        _row = number ?? _row;
        _current.Fields.Add(new FormFieldRegistration(key, labelKey, editor, locked, options, span, optionsEndpoint)
        {
            Width = width,
            NewRow = newRow,
            Joined = joinPrevious,
            Weight = Math.Clamp(weight, 1, 6),
            Required = required,
        });
        return this;
    }
}
