using PrileNix.Contracts.Branding;

namespace PrileNix.Infrastructure.Branding;

/// <summary>The CSS that applies one brand's colours over an empty palette.</summary>
public static class BrandStyles
{
    /// <summary>
    /// Every brand's own colours, keyed by brand key. A brand with no palette here keeps the
    /// default one.
    /// </summary>
    private static readonly Dictionary<string, Palette> Palettes = new(StringComparer.Ordinal)
    {
        [BrandInfo.Mellara.Key] = new(
            Light: new(BrandInfo.Mellara.Accent, "#bfe5cf", "#eaf6ef", "#18704a", "#12583a", "#5fd39b"),
            Dark: new(BrandInfo.Mellara.AccentDark, "#1d4d36", "#163a29", "#6fd3a2", "#93e0bb", "#5fd39b"))
    };

    /// <summary>
    /// Positional record: the six strings of each palette entry above must come in this order, with
    /// Marker last.
    /// </summary>
    private sealed record Shades(string Primary, string PrimaryLight, string PrimaryLighter, string PrimaryDark,
        string PrimaryDarker, string Marker);

    private sealed record Palette(Shades Light, Shades Dark);

    /// <summary>
    /// The brand's accent, sidebar marker and primary shades for the light theme (also when no
    /// theme is set) and for the dark theme. The default brand, and a brand without a palette,
    /// get an empty rule.
    /// </summary>
    public static string Css(BrandInfo brand)
    {
        // The default brand is checked first, so a palette stored under its key would never be
        // emitted.
        if (brand.IsDefault || !Palettes.TryGetValue(brand.Key, out var p))
            return "/* the default brand */\n";

        // The light rule also covers a page with no theme set and one set to "system", so "system"
        // always gets the light shades here. The trailing blank line ends the rule with a newline,
        // as the default's comment does.
        return $$"""
                /* {{brand.Name}} */
                :root:not([data-theme]), :root[data-theme="light"], :root[data-theme="system"] {
                    --app-accent: {{p.Light.Primary}};
                    --app-sidebar-marker: {{p.Light.Marker}};
                    accent-color: {{p.Light.Primary}};
                    --color-sf-primary: {{p.Light.Primary}};
                    --color-sf-primary-light: {{p.Light.PrimaryLight}};
                    --color-sf-primary-lighter: {{p.Light.PrimaryLighter}};
                    --color-sf-primary-dark: {{p.Light.PrimaryDark}};
                    --color-sf-primary-darker: {{p.Light.PrimaryDarker}};
                }
                :root[data-theme="dark"] {
                    --app-accent: {{p.Dark.Primary}};
                    --app-sidebar-marker: {{p.Dark.Marker}};
                    accent-color: {{p.Dark.Primary}};
                    --color-sf-primary: {{p.Dark.Primary}};
                    --color-sf-primary-light: {{p.Dark.PrimaryLight}};
                    --color-sf-primary-lighter: {{p.Dark.PrimaryLighter}};
                    --color-sf-primary-dark: {{p.Dark.PrimaryDark}};
                    --color-sf-primary-darker: {{p.Dark.PrimaryDarker}};
                }

                """;
    }
}
