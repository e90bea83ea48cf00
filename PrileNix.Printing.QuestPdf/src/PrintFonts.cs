using System;
using System.Linq;
using System.Reflection;
using QuestPDF.Drawing;

namespace PrileNix.Printing.QuestPdf;

/// <summary>
/// Embeds the Lato fonts bundled as resources of this assembly so reports render
/// with the same typeface everywhere. Idempotent — registers the fonts once per process.
/// </summary>
internal static class PrintFonts
{
    public const string Family = "Lato";

    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe one-time execution, so concurrent reports register the
    /// fonts once. Only resources ending in ".ttf", in any case, are registered.
    /// </summary>
    public static void EnsureRegistered() => _ = Registered.Value;

    private static readonly Lazy<bool> Registered = new(() =>
    {
        var assembly = typeof(PrintFonts).Assembly;

        foreach (var name in assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(name);

            FontManager.RegisterFontFromStream(stream!);
        }

        return true;
    });
}
