using System.Net.Http;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Branding;

namespace PrileNix.Client.Layout;

/// <summary>
/// The brand icon as inline SVG, fetched from the server once and kept until
/// the app is reloaded.
/// </summary>
/// <remarks>
/// Falls back to the brand's name when the drawing cannot be fetched.
/// </remarks>
public class SplashImage : ComponentBase
{
    private string? _svg;
    private bool _failed;
    private string? _shown;

    /// <summary>
    /// Smaller, for where there is no room for the full logo. Only adds a
    /// class; the image itself is the same one the splash uses.
    /// </summary>
    [Parameter]
    public bool Small { get; set; }

    /// <summary>
    /// The animation to ask the server for. Null keeps the brand's.
    /// </summary>
    [Parameter]
    public string? Animation { get; set; }

    /// <summary>
    /// Fetched once per animation choice for the whole page, until
    /// <see cref="Forget"/> is called or the app is reloaded.
    /// </summary>
    private static readonly Dictionary<string, string> Loaded = new(StringComparer.Ordinal);

    [Inject] private BrandInfo Brand { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // While nothing is drawn, both during the first fetch and after a failure, the text class
        // applies, so the box is sized for the brand name rather than a drawing.
        __builder.AddAttribute(1, "class", "app-splash" + (Small ? " app-splash-small" : "") + (_svg is null ? " app-splash-text" : ""));
        __builder.AddAttribute(2, "aria-hidden", "true");
        var svg = _svg;
        if (svg is not null)
        {
            // The server's SVG is inserted as raw markup, not escaped text, so it renders as a
            // drawing.
            __builder.AddContent(3, (MarkupString)svg);
        }
        else if (_failed)
        {
            __builder.AddContent(4, Brand.Name);
        }
        __builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Null becomes "" because dictionary keys cannot be null, so the brand's own animation is
        // cached under "".
        var asked = Animation ?? "";
        // Nothing is fetched again for the same animation once it is drawn, but a failed fetch
        // (_svg still null) is retried on the next parameter set.
        if (asked == _shown && _svg is not null) return;

        _shown = asked;
        if (Loaded.TryGetValue(asked, out var cached))
        {
            _svg = cached;
            return;
        }

        try
        {
            var query = Animation is null ? "" : "?animation=" + Uri.EscapeDataString(Animation);
            var key = asked;
            // Only a successful fetch is cached, so a failure never sticks for the rest of the
            // page.
            Loaded[key] = _svg = await Http.GetStringAsync("api/client/splash" + query);
            _failed = false;
        }
        catch (HttpRequestException)
        {
            // Drops any previous animation's drawing so the brand name shows instead of a stale
            // image.
            _svg = null;
            _failed = true;
        }
    }

    /// <summary>
    /// Drops every cached drawing, so the next one asks the server again.
    /// </summary>
    public static void Forget() => Loaded.Clear();
}
