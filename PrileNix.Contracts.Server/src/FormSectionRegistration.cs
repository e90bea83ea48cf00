using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>A section of a <see cref="FormRegistration"/>, holding its fields in registration order.</summary>
public sealed class FormSectionRegistration
{
    /// <summary>
    /// Fields always starts empty and Layout starts at the default, so a section that never gets a
    /// Layout(...) call still renders. Object initializers run after this constructor and can
    /// replace Layout.
    /// </summary>
    public FormSectionRegistration(string key, string labelKey)
    {
        Key = key;
        LabelKey = labelKey;
        Fields = [];
        Layout = SectionLayout.Default;
    }

    /// <summary>Unique key of the section within its form.</summary>
    public string Key { get; }

    /// <summary>Localization key for the section title.</summary>
    public string LabelKey { get; }

    /// <summary>The section's fields, in registration order.</summary>
    public List<FormFieldRegistration> Fields { get; }

    /// <summary>Key of the tab the section belongs to, or null when it is not assigned to a tab.</summary>
    public string? Tab { get; init; }

    /// <summary>How the section is rendered.</summary>
    public SectionLayout Layout { get; set; }

    /// <summary>The section is sized independently of its tab's columns.</summary>
    public bool Fixed { get; init; }
}
