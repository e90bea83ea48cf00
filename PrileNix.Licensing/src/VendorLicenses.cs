using System.Text.Json;

namespace PrileNix.Licensing;

/// <summary>
/// Licenses of the third-party tools the product bundles (Syncfusion): a configured value is
/// taken first, the shipped one only when nothing is configured.
/// </summary>
public sealed record VendorLicenses(
    /// <summary>The Syncfusion license key. Null or empty — nothing is activated beyond the community terms.</summary>
    string? Syncfusion)
{
    /// <summary>
    /// Web defaults match property names case-insensitively and in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public const string FileName = "vendor-licenses.json";

    /// <summary>Reads the folder's file; absent or unreadable JSON — every value null.</summary>
    public static VendorLicenses Read(string folder)
    {
        string path = Path.Combine(folder, FileName);
        // A missing file, malformed JSON or a literal null all yield the same all-null record.
        if (!File.Exists(path)) return new VendorLicenses(Syncfusion: null);
        try { return JsonSerializer.Deserialize<VendorLicenses>(File.ReadAllText(path), Json) ?? new VendorLicenses(Syncfusion: null); }
        catch (JsonException) { return new VendorLicenses(Syncfusion: null); }
    }

    /// <summary>Configured first; the shipped key fills in beneath it when nothing is configured.</summary>
    public static string? Pick(string? configured, string? shipped)
        => !string.IsNullOrWhiteSpace(configured) ? configured.Trim()
         : !string.IsNullOrWhiteSpace(shipped) ? shipped.Trim()
         : null;
}
