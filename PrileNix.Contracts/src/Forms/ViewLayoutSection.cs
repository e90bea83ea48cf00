/*
 * Immutable section layout entry that lists its fields; its Tab, Layout, labels and visibility
 * condition are optional and default to null.
 */
using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

public sealed record ViewLayoutSection(
    string Key,
    IReadOnlyList<ViewLayoutField> Fields,
    IReadOnlyDictionary<string, string>? Labels = null,
    string? Tab = null,
    SectionLayout? Layout = null,
    ViewCondition? VisibleWhen = null);
