namespace PrileNix.Contracts.Client.Forms;

/// <summary>
/// Viewport size classes under which a dialog's geometry is saved (by width: below 768 px the
/// dialog is full screen). ByDistance lists the given class first, then its neighbours.
/// </summary>
internal static class WindowSizeClasses
{
    private static readonly string[] All = ["s", "m", "l", "xl"];

    public static string Of(int width, int height) => width switch
    {
        < 768 => "s",
        < 1280 => "m",
        < 1920 => "l",
        _ => "xl"
    };

    public static IEnumerable<string> ByDistance(string? sizeClass)
    {
        var at = Math.Max(Array.IndexOf(All, sizeClass), 0);
        return All.OrderBy(c => Math.Abs(Array.IndexOf(All, c) - at));
    }
}
