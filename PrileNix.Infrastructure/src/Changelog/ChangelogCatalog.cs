using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Branding;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Help;

namespace PrileNix.Infrastructure.Changelog;

/// <summary>
/// The release log, read from the markdown document <c>zmiany.md</c> embedded as a manifest resource.
/// </summary>
/// <remarks>
/// <para>
/// The file is <c>## 2026.1.0 — 29.04.2026</c> followed by the changes in markdown, rendered with the
/// same <see cref="HelpMarkdown"/> the help uses. If the resource is empty or missing the catalog comes
/// back empty.
/// </para>
/// <para>
/// The tool's own version comes from <see cref="HostVersion.Current"/>, not from the file.
/// </para>
/// </remarks>
public sealed partial class ChangelogCatalog
{
    /// <summary>
    /// Must match the manifest resource name exactly; otherwise Read returns an empty string and
    /// the catalog is empty.
    /// </summary>
    private const string Resource = "changelog/zmiany.md";

    private readonly Lazy<IReadOnlyList<ChangelogVersionDto>> _versions;

    /// <summary>The catalog under the default brand.</summary>
    public ChangelogCatalog() : this(Read())
    {
    }

    /// <summary>The catalog filtered for the given brand.</summary>
    public ChangelogCatalog(BrandInfo brand) : this(Read()) => _brand = brand;
    /// <summary>
    /// Runs in the chained constructor before that constructor assigns the brand. The brand
    /// constructor's body runs last and overwrites it.
    /// </summary>
    private readonly BrandInfo _brand = BrandInfo.PrileNix;

    /// <summary>For tests — the parser does not touch the manifest, so it needs no host behind it.</summary>
    internal ChangelogCatalog(string markdown, BrandInfo? brand = null)
    {
        // Parsed once, on the first Get. The public constructors have already read the resource by
        // then.
        _versions = new Lazy<IReadOnlyList<ChangelogVersionDto>>(() => Parse(markdown));
        _brand = brand ?? BrandInfo.PrileNix;
    }

    public ChangelogDto Get() => new(
        HostVersion.Current, _versions.Value.Where(v => !_brand.HidesChangesOf(v.Version)).ToList());

    /// <summary>
    /// Splits on the second-level headings, keeping each entry's date. A heading that is not a version
    /// ends what came before rather than becoming part of the last entry, and is itself left out.
    /// </summary>
    internal static IReadOnlyList<ChangelogVersionDto> Parse(string markdown)
    {
        var result = new List<ChangelogVersionDto>();
        (string Version, DateOnly? ReleasedOn)? heading = null;
        var body = new StringBuilder();

        void Flush()
        {
            // A heading the pattern rejected has a null version, so it and its body are dropped.
            if (heading is { } h && h.Version is not null)
            {
                result.Add(new ChangelogVersionDto(
                    h.Version, h.ReleasedOn, HelpMarkdown.Render(body.ToString()).Html));
            }
            body.Clear();
        }

        foreach (var line in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // Only "## " opens an entry. "###" headings stay in the body, and lines before the
            // first heading are skipped.
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Flush();
                heading = Heading(line[3..].Trim());
            }
            else if (heading is not null)
            {
                body.Append(line).Append('\n');
            }
        }
        Flush();
        return result;
    }

    private static (string Version, DateOnly? ReleasedOn) Heading(string text)
    {
        // For example, "2026.1.0 - 29.04.2026" gives version 2026.1.0 dated 29 April 2026. The
        // separator must be a hyphen or en dash, and the date may be absent.
        var match = HeadingPattern().Match(text);
        if (!match.Success)
        {
            return (null!, null); // rejected by the caller
        }

        // A well-formed but impossible date such as 31.02.2026 keeps the entry, with no date.
        return (match.Groups["version"].Value,
            DateOnly.TryParseExact(
                match.Groups["date"].Value, "dd.MM.yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date : null);
    }

    private static string Read()
    {
        using var stream = typeof(ChangelogCatalog).Assembly.GetManifestResourceStream(Resource);
        if (stream is null)
        {
            return "";
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    [GeneratedRegex(@"^(?<version>\d+\.\d+(\.\d+)?(-[0-9A-Za-z.-]+)?)(\s*[–-]\s*(?<date>\d{2}\.\d{2}\.\d{4}))?$")]
    private static partial Regex HeadingPattern();
}
