// Stand-in for QuestPDF (not served): page sizes and the Material palette colours PrileNix.Printing.QuestPdf uses.
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public sealed record PageSize(float Width, float Height)
{
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
}

public static class Colors
{
    private static Color C(uint rgb) => new(0xFF000000 | rgb);

    public static class Grey
    {
        public static readonly Color Lighten4 = C(0xF5F5F5), Lighten3 = C(0xEEEEEE), Lighten2 = C(0xE0E0E0),
            Lighten1 = C(0xBDBDBD), Medium = C(0x9E9E9E), Darken1 = C(0x757575), Darken2 = C(0x616161),
            Darken4 = C(0x212121);
    }

    public static class Blue
    {
        public static readonly Color Lighten5 = C(0xE3F2FD), Darken3 = C(0x1565C0);
    }

    public static class Red
    {
        public static readonly Color Lighten3 = C(0xEF9A9A);
    }
}
