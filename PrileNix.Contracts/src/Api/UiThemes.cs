using System.Collections.Generic;

namespace PrileNix.Contracts.Api;

/// <summary>
/// Known client themes – CSS files under <c>frontend/themes/{id}.css</c>,
/// client picks first where the file exists.
/// </summary>
public static class UiThemes
{
    /// <summary>System theme (clears preference).</summary>
    public const string System = "system";

    /// <summary>Light theme.</summary>
    public const string Light = "light";

    /// <summary>Spring theme.</summary>
    public const string Spring = "spring";

    /// <summary>Autumn theme.</summary>
    public const string Autumn = "autumn";

    /// <summary>Dark theme.</summary>
    public const string Dark = "dark";

    /// <summary>Winter theme.</summary>
    public const string Winter = "winter";

    /// <summary>Christmas theme.</summary>
    public const string Christmas = "christmas";

    /// <summary>Contrast theme – high contrast black on white (WCAG text).</summary>
    public const string Contrast = "contrast";

    /// <summary>All supported themes in UI order.</summary>
    public static readonly IReadOnlyList<string> All =
        [System, Light, Spring, Autumn, Dark, Winter, Christmas, Contrast];
}

/// <summary>
/// Save own theme – POST /api/auth/me/theme.
/// </summary>
/// <param name="Theme">Theme id from <see cref="UiThemes"/>, null = system default</param>
public sealed record SaveThemeRequest(string? Theme);
