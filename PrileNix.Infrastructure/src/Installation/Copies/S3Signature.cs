using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// SigV4 for S3 (AWS, Timeweb, MinIO, Wasabi, Yandex). One module of
/// signing is not dragged in by the whole SDK for it.
/// </summary>
public static class S3Signature
{
    /// <summary>
    /// The canonical request joins method, path, query, headers, the signed-header list and the
    /// payload hash in that order. Header keys must already be lowercase and sorted.
    /// </summary>
    public static string Authorization(string method, string path, string query,
        SortedDictionary<string, string> headers, string payloadHash, DateTimeOffset now, string region,
        string accessKey, string secretKey)
    {
        string date = now.UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string stamp = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        string signed = string.Join(';', headers.Keys);
        string canonical =
            string.Join('\n', method, path, query,
                string.Concat(headers.Select(h => h.Key + ":" + h.Value.Trim() + "\n")), signed, payloadHash);
        string scope = $"{date}/{region}/s3/aws4_request";
        string to =
            string.Join('\n', "AWS4-HMAC-SHA256", stamp, scope,
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))));
        // The signing key is derived in a fixed chain: date, region, service, then "aws4_request".
        // Changing the order gives a different key.
        byte[] key = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + secretKey), date), region), "s3"),
            "aws4_request");
        return
            $"AWS4-HMAC-SHA256 Credential={accessKey}/{scope},SignedHeaders={signed},Signature={Convert.ToHexStringLower(Hmac(key, to))}";
    }

    /// <summary>
    /// The query string for the signature and for the request must be the same: parameters are sorted, and
    /// there is no empty `?` if there are no parameters.
    /// </summary>
    public static string Query(IEnumerable<(string Name, string Value)> query)
    {
        // Names and values are escaped before sorting, so the order follows the encoded forms.
        return string.Join('&', query.Select(q => (Name: S3Signature.Encode(q.Name, true), Value: S3Signature.Encode(q.Value, true)))
            .OrderBy(q => q.Name, StringComparer.Ordinal).ThenBy(q => q.Value, StringComparer.Ordinal)
            .Select(q => q.Name + "=" + q.Value));
    }

    /// <summary>
    /// Only RFC 3986 unreserved ones; everything else in %XX in uppercase. For the path — /, not with %.
    /// </summary>
    public static string Encode(string text, bool slash)
    {
        StringBuilder sb = new();
        foreach (byte b in Encoding.UTF8.GetBytes(text))
        {
            // Each UTF-8 byte is tested separately. Bytes of 0x80 and above are never letters or
            // digits, so they are always escaped; "ü" becomes "%C3%BC".
            char c = (char)b;
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~' ||
                      (c == '/' && !slash)
                ? c.ToString()
                : "%" + b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    private static byte[] Hmac(byte[] key, string text)
    {
        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));
    }
}
