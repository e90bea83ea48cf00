/*
 * Immutable form tab record; its labels, icon and visibility condition are optional and default to
 * null.
 */
using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

public sealed record FormTabDto(
    string Key,
    string LabelKey,
    IReadOnlyDictionary<string, string>? Labels = null,
    string? Icon = null,
    ViewCondition? VisibleWhen = null);
