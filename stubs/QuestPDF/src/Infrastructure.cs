// Stand-in for QuestPDF (not served): settings, licence type, colours, text styles and the container interfaces
// that PrileNix.Printing.QuestPdf uses.
using System.Globalization;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Must be set before a document is generated; PrileNix.Printing.QuestPdf sets it from Printing:QuestPdf:License.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>An ARGB colour.</summary>
    public readonly record struct Color(uint Argb)
    {
        /// <summary>Reads "#RGB", "#RRGGBB" or "#AARRGGBB" (the '#' is optional).</summary>
        public static Color FromHex(string hex)
        {
            var h = hex.Trim().TrimStart('#');
            if (h.Length == 3)
                h = string.Concat(h.Select(ch => $"{ch}{ch}"));
            var value = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color(h.Length == 6 ? 0xFF000000 | value : value);
        }
    }

    /// <summary>Text style; unset values come from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal Color? Color { get; init; }
        internal int? Weight { get; init; }
        internal bool? Italic { get; init; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family, Size = Size ?? parent.Size, Color = Color ?? parent.Color,
            Weight = Weight ?? parent.Weight, Italic = Italic ?? parent.Italic
        };
    }

    /// <summary>SVG content. The stand-in keeps it but does not draw it.</summary>
    public sealed class SvgImage
    {
        private SvgImage(string text) => Text = text;
        internal string Text { get; }
        public static SvgImage FromText(string svg) => new(svg);
    }

    /// <summary>A slot that takes exactly one child element.</summary>
    public interface IContainer;

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }
}
