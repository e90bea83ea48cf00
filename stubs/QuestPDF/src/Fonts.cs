// Stand-in for QuestPDF (not served): FontManager and the PDFsharp font resolver behind it. Fonts come from
// FontManager.RegisterFontFromStream, then Debian's fonts-lato, then DejaVu Sans (the machine's fallback).
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        public static void RegisterFontFromStream(Stream stream)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            Fonts.FontStore.Add(buffer.ToArray(), null);
        }
    }
}

namespace QuestPDF.Fonts
{
    internal sealed record Face(string Key, string Family, int Weight, bool Italic, string? Path, byte[]? Data);

    /// <summary>
    /// Serves typefaces to PDFsharp. The family name asked for is "Family:Weight" (see TextBlock), so semibold
    /// (600) and bold (700) pick different Lato files.
    /// </summary>
    internal sealed class FontStore : IFontResolver
    {
        /// <summary>
        /// QuestPDF carries Lato in its own package, but here Lato is read from these machine
        /// directories. Without them, text falls back to DejaVu Sans. With neither installed, it
        /// falls back to the registered face closest in slant and weight.
        /// </summary>
        private static readonly string[] SystemDirs = ["/usr/share/fonts/truetype/lato", "/usr/share/fonts/truetype/dejavu"];
        private static readonly List<Face> Faces = [];
        private static readonly Lock Gate = new();
        private static bool scanned;

        static FontStore()
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new FontStore();
            else
                GlobalFontSettings.FallbackFontResolver ??= new FontStore();
        }

        /// <summary>Runs the static constructor, which installs the resolver before PDFsharp touches a font.</summary>
        internal static void Ensure() { }

        internal static void Add(byte[] data, string? path)
        {
            if (Parse(data, path ?? $"registered-{Guid.NewGuid():N}", path) is { } face)
                lock (Gate)
                    Faces.Add(face);
        }

        private static List<Face> All()
        {
            lock (Gate)
            {
                if (!scanned)
                {
                    scanned = true;
                    foreach (var file in SystemDirs.Where(Directory.Exists)
                                 .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf")).Order())
                        if (Parse(File.ReadAllBytes(file), file, file) is { } face)
                            Faces.Add(face with { Data = null });
                }

                return [.. Faces];
            }
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var parts = familyName.Split(':');
            var weight = parts.Length > 1 && int.TryParse(parts[1], out var w) ? w : isBold ? 700 : 400;
            var faces = All();
            var family = new[] { parts[0], "Lato", "DejaVu Sans" }
                .Select(n => faces.Where(f => f.Family.Equals(n, StringComparison.OrdinalIgnoreCase)).ToList())
                .FirstOrDefault(l => l.Count > 0) ?? faces;
            var face = family.OrderBy(f => (f.Italic == isItalic ? 0 : 1000) + Math.Abs(f.Weight - weight))
                .FirstOrDefault();
            return face is null
                ? null
                : new FontResolverInfo(face.Key, weight >= 600 && face.Weight < 600, isItalic && !face.Italic);
        }

        public byte[]? GetFont(string faceName)
        {
            var face = All().FirstOrDefault(f => f.Key == faceName);
            return face?.Data ?? (face?.Path is { } path ? File.ReadAllBytes(path) : null);
        }

        /// <summary>Reads family (name id 16, else 1), weight and italic flag from a TrueType/OpenType file.</summary>
        private static Face? Parse(byte[] d, string key, string? path)
        {
            int U16(int o) => (d[o] << 8) | d[o + 1];
            int U32(int o) => (int)((uint)U16(o) << 16 | (uint)U16(o + 2));
            try
            {
                int name = -1, os2 = -1;
                for (var i = 0; i < U16(4); i++)
                {
                    var tag = Encoding.ASCII.GetString(d, 12 + 16 * i, 4);
                    if (tag == "name") name = U32(12 + 16 * i + 8);
                    if (tag == "OS/2") os2 = U32(12 + 16 * i + 8);
                }

                if (name < 0)
                    return null;
                var strings = name + U16(name + 4);
                string? Find(int id)
                {
                    for (var j = 0; j < U16(name + 2); j++)
                    {
                        var r = name + 6 + 12 * j;
                        if (U16(r + 6) != id || U16(r) is not (0 or 1 or 3))
                            continue;
                        var bytes = d.AsSpan(strings + U16(r + 10), U16(r + 8));
                        return U16(r) == 1 ? Encoding.Latin1.GetString(bytes) : Encoding.BigEndianUnicode.GetString(bytes);
                    }

                    return null;
                }

                var family = Find(16) ?? Find(1);
                if (family is null)
                    return null;
                var weight = os2 >= 0 ? U16(os2 + 4) : 400;
                var italic = os2 >= 0 && (U16(os2 + 62) & 1) != 0;
                return new Face(key, family, weight, italic, path, d);
            }
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
