/*
 * Immutable per-field layout entry identified by Key; its other settings are optional, and Hidden,
 * NewRow and Joined default to false.
 */
using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

public sealed record ViewLayoutField(
    string Key,
    bool Hidden = false,
    IReadOnlyDictionary<string, string>? Labels = null,
    int? Span = null,
    FieldWidth? Width = null,
    bool NewRow = false,
    bool Joined = false,
    int? Weight = null,
    FormElementKind? Element = null,
    IReadOnlyDictionary<string, string>? Help = null);
