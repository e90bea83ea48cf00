/*
 * Registers dashboard widgets with the service collection and offers a fluent builder to finish
 * setting them up. Each registration is added as a singleton, and the builder returned with it
 * writes into that same instance, so later builder calls change what is already registered.
 * AddDashboardShortcut is a preset: it builds a one-button widget with a fixed small size, a
 * colour parameter and, when an action is given, an "after" parameter. ToDto turns a registration
 * into the widget DTO.
 */
using PrileNix.Contracts.Dashboard;

namespace PrileNix.Contracts.Server;

using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Settings;

/// <summary>Provider-side registration of a generic dashboard widget.</summary>
public sealed class DashboardWidgetRegistration
{
    public required string Key { get; init; }
    public required string TitleKey { get; init; }
    public string? DescriptionKey { get; set; }
    public int Width { get; set; } = 4;
    public int Height { get; set; } = 2;
    public int MinWidth { get; set; } = 2;
    public int MinHeight { get; set; } = 1;
    public string? Permission { get; init; }
    public List<ParameterDefinitionDto> Parameters { get; } = [];
    public (int Row, int Column)? FactoryPosition { get; set; }
    public DashboardShortcutRegistration? Shortcut { get; init; }

    /// <summary>
    /// Permission and FactoryPosition are not carried into the DTO, and the shortcut's
    /// PagePermission and DocumentType are dropped as well.
    /// </summary>
    public DashboardWidgetDto ToDto() => new(Key, TitleKey, DescriptionKey, Width, Height, MinWidth, MinHeight, Parameters)
    {
        Shortcut = Shortcut is null ? null : new DashboardShortcutDto(Shortcut.Url, Shortcut.Icon, Shortcut.Action),
    };
}

/// <summary>Provider-side action button of a shortcut dashboard widget.</summary>
public sealed record DashboardShortcutRegistration(
    string Url,
    string Icon,
    string? PagePermission,
    string? DocumentType,
    string? Action);

/// <summary>Fluent setup API for dashboard widget registrations.</summary>
public sealed class DashboardWidgetBuilder
{
    /// <summary>
    /// The instance the caller registered, not a copy, so every setter below changes the registered
    /// widget.
    /// </summary>
    private DashboardWidgetRegistration registration;

    public DashboardWidgetBuilder(DashboardWidgetRegistration registration)
    {
        this.registration = registration;
    }

    public DashboardWidgetBuilder Size(int width, int height, int? minCols = null, int? minRows = null)
    {
        // Width and height are kept within 1 to 12.
        registration.Width = Math.Clamp(width, 1, 12);
        registration.Height = Math.Clamp(height, 1, 12);
        // Without an explicit minimum, the old minimum is kept unless it exceeds the new size.
        // Either way it ends up between 1 and the new size. Example: the default MinWidth of 2
        // with Size(1, 1) becomes 1, and minCols 5 with width 3 becomes 3.
        registration.MinWidth = Math.Clamp(minCols ?? Math.Min(registration.MinWidth, registration.Width), 1, registration.Width);
        registration.MinHeight = Math.Clamp(minRows ?? Math.Min(registration.MinHeight, registration.Height), 1, registration.Height);
        return this;
    }

    public DashboardWidgetBuilder Description(string descriptionKey)
    {
        registration.DescriptionKey = descriptionKey;
        return this;
    }

    public DashboardWidgetBuilder Parameter(string key, string labelKey, ParameterType type, string? defaultValue = null, IReadOnlyList<FormOptionDto>? options = null, string? optionsEndpoint = null)
    {
        // Parameters are appended in call order, and duplicate keys are not checked.
        registration.Parameters.Add(new ParameterDefinitionDto(key, labelKey, type, defaultValue, options, optionsEndpoint));
        return this;
    }

    public DashboardWidgetBuilder InFactoryDashboard(int row = 0, int column = 0)
    {
        // The row is only floored at 0, while the column is kept within 0 to 11.
        registration.FactoryPosition = (Math.Max(0, row), Math.Clamp(column, 0, 11));
        return this;
    }
}

/// <summary>Conventional registration methods so business slices can provide widgets.</summary>
public static class DashboardServiceCollectionExtensions
{
    public static DashboardWidgetBuilder AddDashboardWidget(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        string key,
        string titleKey,
        string? permission)
    {
        var registration = new DashboardWidgetRegistration
        {
            Key = key,
            TitleKey = titleKey,
            Permission = permission,
        };

        // Registered before the builder runs, so the size and parameters added afterwards still
        // reach this singleton.
        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton(services, registration);
        return new DashboardWidgetBuilder(registration);
    }

    /// <summary>Register a shortcut widget: one button opening the page with conventional state URL parameters.</summary>
    public static DashboardWidgetBuilder AddDashboardShortcut(
        this Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        string titleKey,
        string page,
        string? actionKey,
        string? permission,
        string? pagePermission = null,
        string icon = "e-icons e-file-new",
        string? documentType = null,
        string? key = null)
    {
        var registration = new DashboardWidgetRegistration
        {
            Key = "shortcut." + (key ?? actionKey ?? page.Replace('/', '.')),
            TitleKey = titleKey,
            Permission = permission,
            Shortcut = new DashboardShortcutRegistration(
                actionKey is null ? page : DashboardShortcuts.Url(page, actionKey),
                icon,
                pagePermission,
                documentType,
                actionKey),
        };

        Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton(services, registration);
        // Shortcuts are 2 by 2 with a minimum of 1 by 1, and carry a colour choice defaulting to
        // "blue".
        var widget = new DashboardWidgetBuilder(registration)
            .Size(2, 2, 1, 1)
            .Parameter("color", "Dashboard.Shortcut.Color", ParameterType.Select, "blue",
                DashboardShortcuts.Colors.Select(c => new FormOptionDto(c, $"Dashboard.Shortcut.Color.{c}")).ToList());
        // The "after" choice, defaulting to "stay", is only offered when the shortcut triggers an
        // action; a plain page link gets none.
        return actionKey is null
            ? widget
            : widget.Parameter("after", "Dashboard.Shortcut.After", ParameterType.Select, "stay",
                DashboardShortcuts.AfterOptions.Select(a => new FormOptionDto(a, $"Dashboard.Shortcut.After.{a}")).ToList());
    }
}
