using PrileNix.Contracts.Dashboard;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;

namespace PrileNix.Infrastructure.Dashboard;

/// <summary>
/// Czysta logika pulpitów (bez zależności infrastrukturalnych).
/// </summary>
public static class DashboardComposer
{
    /// <summary>Granica przewijania siatki.</summary>
    private const int MaxRow = 1000;

    /// <summary>
    /// Pulpit fabryczny używany, gdy pracownik nie ma własnego zestawu kafelków.
    /// </summary>
    public static DashboardLayout Factory(IEnumerable<DashboardWidgetRegistration> widgets)
        => new()
        {
            Items = widgets
                .Where(w => w.FactoryPosition is not null)
                .OrderBy(w => w.FactoryPosition!.Value.Row)
                .ThenBy(w => w.FactoryPosition!.Value.Column)
                .ThenBy(w => w.Key, StringComparer.Ordinal)
                .Select(w => new DashboardItem
                {
                    Id = w.Key,
                    Widget = w.Key,
                    Row = w.FactoryPosition!.Value.Row,
                    Column = Math.Min(w.FactoryPosition.Value.Column, 12 - w.Width),
                    Width = w.Width,
                    Height = w.Height,
                    Parameters = ParameterValues.Normalize(w.Parameters, null),
                })
                .ToList(),
        };

    /// <summary>
    /// Doprowadza pulpit z zewnątrz do wewnętrznego niezmiennika: kafelki w
    /// siatce, szerokości ≥ minimalnej szerokości kafelka i nieprzekraczające
    /// siatki, id unikalne. Nieznane kody i kafelki ponad limit trafiają do raportu.
    /// </summary>
    public static (DashboardLayout Layout, IReadOnlyList<string> Ignored) Normalize(
        IReadOnlyDictionary<string, DashboardWidgetRegistration> widgets,
        DashboardLayout layout)
    {
        var ignored = new List<string>();
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        // A missing layout yields 0, and the refresh interval stays between 0 and 1440 minutes.
        var normalized = new DashboardLayout
        {
            RefreshMinutes = Math.Clamp(layout?.RefreshMinutes ?? 0, 0, 24 * 60),
        };
        foreach (var item in layout?.Items ?? [])
        {
            if (item is null) continue;
            // Unknown or missing widget codes go to the report. A null code is reported as an
            // empty string.
            if (item.Widget is null || !widgets.TryGetValue(item.Widget, out var registration))
            {
                ignored.Add(item.Widget ?? "");
                continue;
            }
            // At most 40 tiles are kept, in input order, and the rest are reported. Unknown
            // widgets are rejected first, so they never use up the limit.
            if (normalized.Items.Count == 40)
            {
                ignored.Add(item.Widget);
                continue;
            }
            // Width is computed before Column because the column is clamped to 12 - width. Width
            // 20 becomes 12, and width 5 at column 10 moves to column 7. Zero or negative width
            // and height take the widget's default, and neither goes below the widget's minimum.
            var width = Math.Clamp(item.Width <= 0 ? registration.Width : item.Width,
                registration.MinWidth, 12);

            // The first tile with a given trimmed id keeps it. Blank, over-64-character or
            // repeated ids get a fresh one, which is also recorded so that no later tile can claim
            // it.
            var id = item.Id?.Trim();
            if (string.IsNullOrEmpty(id) || id.Length > 64 || !seenIds.Add(id))
            {
                id = NewId();
                seenIds.Add(id);
            }
            // Blank titles become null, and longer ones are cut to 100 characters.
            var title = item.Title?.Trim();
            normalized.Items.Add(new DashboardItem
            {
                Id = id,
                Widget = registration.Key,
                Width = width,
                Height = Math.Clamp(item.Height <= 0 ? registration.Height : item.Height,
                    registration.MinHeight, 12),
                Column = Math.Clamp(item.Column, 0, 12 - width),
                Row = Math.Clamp(item.Row, 0, MaxRow),
                Title = string.IsNullOrEmpty(title) ? null : title[..Math.Min(title.Length, 100)],
                // Tylko parametry zadeklarowane przez widżet.
                Parameters = ParameterValues.Normalize(registration.Parameters, item.Parameters),
            });
        }
        return (normalized, ignored);
    }

    /// <summary>
    /// Widok pulpitu dla pracownika: kafelki nieznanych widżetów oraz widżetów
    /// wymagających uprawnienia, którego pracownik nie ma, są pomijane — ID
    /// kafelków nie zmieniają się.
    /// </summary>
    public static DashboardLayout ForUser(
        DashboardLayout layout,
        IReadOnlyDictionary<string, DashboardWidgetRegistration> widgets,
        IReadOnlySet<string> permissions)
        => new()
        {
            Version = layout.Version,
            RefreshMinutes = layout.RefreshMinutes,
            Items = layout.Items
                .Where(i => widgets.TryGetValue(i.Widget, out var w) && Allowed(w, permissions)).ToList(),
        };

    /// <summary>Uprawnienie widżetu i strony, do której prowadzi jego skrót.</summary>
    public static bool Allowed(DashboardWidgetRegistration widget, IReadOnlySet<string> permissions)
        => (widget.Permission is null || permissions.Contains(widget.Permission))
           && (widget.Shortcut?.PagePermission is not { } action || permissions.Contains(action));

    /// <summary>Nowe ID kafelka.</summary>
    public static string NewId() => "w" + Guid.NewGuid().ToString("N")[..10];
}
