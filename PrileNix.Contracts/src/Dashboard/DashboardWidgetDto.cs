using System.Collections.Generic;

using PrileNix.Contracts.Settings;

namespace PrileNix.Contracts.Dashboard;

/// <summary>
/// Widget nástenky vystavený cez API: titulok a popis sú lokalizačné kľúče
/// (preklad robí klient), rozmery sú v bunkách mriežky.
/// </summary>
public sealed record DashboardWidgetDto(
    string Key, string TitleKey, string DescriptionKey,
    int Width, int Height, int MinWidth, int MinHeight,
    IReadOnlyList<ParameterDefinitionDto> Parameters)
{
    /// <summary>
    /// Voliteľný odkaz widgetu, pozri <see cref="DashboardShortcutDto"/>.
    /// </summary>
    public DashboardShortcutDto? Shortcut { get; init; }
}
