// Factory entity schema: stable field keys and enumeration values.
// Human-readable labels never cross the wire — they resolve in the
// frontend via form.field.*.

namespace PrileNix.Contracts.Forms;

/// <summary>A Factory entity the schema layer can describe.</summary>
public sealed record FormInfo(
    string Key,
    string TitleKey,
    string EntityKey,
    bool HasPage = false);

/// <summary>An admin-defined entity the engine can render fields for.</summary>
public sealed record ExtensibleEntityInfo(
    string Key,
    string LabelKey);
