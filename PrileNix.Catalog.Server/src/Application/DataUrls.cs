/*
 * Turns a data URL into raw bytes, throwing the same domain error for null, malformed or bad
 * base64 input.
 */
namespace PrileNix.Catalog.Server.Application;

using PrileNix.Domain;

internal static class DataUrls
{
    public static byte[] Decode(string dataUrl)
    {
        var c = dataUrl?.IndexOf(',') ?? -1;
        // The header before the first comma must start with "data:" and end with ";base64", as in
        // "data:image/png;base64,AAAA".
        if (dataUrl is null || !dataUrl.StartsWith("data:", StringComparison.Ordinal)
            || c < 0 || !dataUrl.AsSpan(0, c).EndsWith(";base64", StringComparison.Ordinal))
            throw new DomainException("image_invalid", new object[] { 15 });
        // The payload after the comma is decoded, and a decoding FormatException becomes the same
        // domain error.
        try { return Convert.FromBase64String(dataUrl[(c + 1)..]); }
        catch (FormatException) { throw new DomainException("image_invalid", new object[] { 15 }); }
    }
}
