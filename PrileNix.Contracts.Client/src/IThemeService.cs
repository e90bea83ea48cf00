/*
 * Exposes theme state and chart styling; ChartPalette defaults to an empty array unless
 * overridden.
 */
using Syncfusion.Blazor;

namespace PrileNix.Contracts.Client;

public interface IThemeService
{
    string Current { get; }
    string Effective { get; }
    bool IsDark { get; }
    Theme ChartTheme { get; }
    string[] ChartPalette => [];
    event Action Changed;
    Task SetAsync(string theme);
}
