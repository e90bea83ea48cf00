/*
 * Stores backup files as objects in an S3-compatible bucket, signing each request with SigV4
 * through S3Signature. UploadAsync sends a file as a single PUT, or as a multipart upload when it
 * is larger than the part size, and aborts the multipart upload if any step fails. SizeAsync,
 * ListAsync and DeleteAsync each make one request. Every request goes through SendAsync, which
 * rebuilds and re-signs it through Request on each attempt. Object keys are the normalised Folder
 * prefix plus the name, and ListAsync strips that prefix back off.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// S3 (any object storage with SigV4 — AWS, Timeweb, MinIO, Wasabi, Yandex).
/// Upload — single when ≤ <see cref="PartSize"/>, multipart if bigger: the database
/// copy grows, the object size is not limited at all. Everything is stateless:
/// after a crash nothing is left behind that the retention does not know about — it
/// cleans by listing, not by memory.
/// </summary>
public sealed class S3BackupStore : IBackupStore
{
    private readonly BackupTargetOptions options;

    private readonly HttpClient http;

    private readonly TimeProvider clock;

    /// <summary>
    /// Minimum part size, 16 MiB. It is also the size limit for the single-PUT path when the file
    /// is small enough that parts need not grow.
    /// </summary>
    public const int PartSize = 16 * 1024 * 1024;

    /// <summary>
    /// Upper bound on the number of parts. UploadAsync enlarges the part size so that a large file
    /// still fits within this count.
    /// </summary>
    private const int MaxParts = 9000;

    /// <summary>
    /// Total tries per request, including the first one.
    /// </summary>
    private const int Attempts = 4;

    /// <summary>
    /// Namespace of the CompleteMultipartUpload body. Parsing elsewhere matches by local name, so
    /// responses are read whatever namespace they use.
    /// </summary>
    private static readonly XNamespace Ns = "http://s3.amazonaws.com/doc/2006-03-01/";

    public S3BackupStore(BackupTargetOptions options, HttpClient http, TimeProvider clock)
    {
        this.options = options;
        this.http = http;
        this.clock = clock;
    }

    /// <summary>
    /// A blank region becomes us-east-1. The same value feeds both the default endpoint and the
    /// signing scope, so the two always agree.
    /// </summary>
    private string Region
        => !string.IsNullOrWhiteSpace(this.options.Region) ? this.options.Region.Trim() : "us-east-1";

    /// <summary>
    /// Request uses only the scheme, host and port of this URI, so any path on a custom endpoint
    /// takes no part in the object URL.
    /// </summary>
    private Uri Service => new(string.IsNullOrWhiteSpace(this.options.Endpoint)
        ? $"https://s3.{this.Region}.amazonaws.com" : this.options.Endpoint.Trim().TrimEnd('/'));

    private string Folder
    {
        get
        {
            // Normalises the configured path. For example, " a//b / " splits into " a", "", "b ",
            // " ", which trim and drop empties to "a/b", giving "a/b/". A null or blank path gives
            // "", which puts keys at the bucket root.
            string
                folder =
                    string.Join('/',
                        (this.options.Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries |
                                                             StringSplitOptions.TrimEntries));
            return
                folder.Length > 0
                    ? folder + "/"
                    : "";
        }
    }

    public async Task UploadAsync(string name, string file, CancellationToken cancellationToken)
    {
        await using FileStream input =
            new(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        // For a 200 GiB file, 214748364800 / 9000 + 1 = 23860930 bytes per part, which is above 16
        // MiB. Below about 16 MiB × 9000 the part size stays at PartSize. The int.MaxValue / 2 cap
        // keeps the buffer allocatable.
        int
            partSize = (int)Math.Min(int.MaxValue / 2, Math.Max(S3BackupStore.PartSize, input.Length / S3BackupStore.MaxParts + 1));
        // The whole file is read into memory here. It is at most partSize bytes.
        if (input.Length <= partSize)
        {
            byte[] content = new byte[input.Length];
            await input.ReadExactlyAsync(content, cancellationToken);
            using HttpResponseMessage response =
                await this.SendAsync(HttpMethod.Put, name, [], content, cancellationToken);
        }
        else
        {
            // State in the storage itself: an interrupted upload is removed by
            // the bucket's cleanup rule, and not by memory here.
            string upload;
            // A POST with the bare "uploads" query starts a multipart upload. The UploadId in the
            // XML reply ties together every later part, the completion and the abort.
            using (HttpResponseMessage started =
                   await this.SendAsync(HttpMethod.Post, name, [("uploads", "")], (byte[])[], cancellationToken))
            {
                upload =
                    S3BackupStore.Value(await started.Content.ReadAsStringAsync(cancellationToken), "UploadId") ??
                    throw new HttpRequestException("S3: no UploadId.");
            }

            try
            {
                List<(int Number, string
                    ETag)>
                    parts = [];
                // One buffer serves every part. Each part's request finishes before the next read
                // overwrites the buffer.
                byte[] buffer = new byte[partSize];
                int read;
                // With throwOnEndOfStream set to false, each read fills the whole buffer except on
                // the last part. It returns 0 at the end of the file, which ends the loop. Part
                // numbers therefore run 1, 2, 3 and so on.
                while ((read = await input.ReadAtLeastAsync(buffer, partSize, false, cancellationToken)) > 0)
                {
                    int number = parts.Count + 1;
                    using HttpResponseMessage response = await this.SendAsync(
                        HttpMethod.Put, name,
                        [
                            ("partNumber", number.ToString(CultureInfo.InvariantCulture)),
                            ("uploadId", upload)
                        ],
                        buffer.AsMemory(0, read), cancellationToken);
                    // The ETag is kept exactly as the header gives it, quotes included, because
                    // the completion body must echo it.
                    parts.Add((number, response.Headers.ETag?.ToString() ??
                                       throw new HttpRequestException("S3: no ETag of a part.")));
                }

                // Parts are listed in ascending number order, which is the order in which they
                // were uploaded.
                XElement complete = new(Ns + "CompleteMultipartUpload",
                    parts.Select(p => new XElement(Ns + "Part",
                        new XElement(Ns + "PartNumber", p.Number), new XElement(Ns + "ETag", p.ETag))));
                using HttpResponseMessage finished = await this.SendAsync(HttpMethod.Post, name, [("uploadId", upload)],
                    Encoding.UTF8.GetBytes(complete.ToString(SaveOptions.DisableFormatting)), cancellationToken);
                // Completion can answer 200 and still carry an Error document in its body, so the
                // body is checked as text rather than by status code.
                string completed = await finished.Content.ReadAsStringAsync(cancellationToken);
                if (completed.Contains("<Error", StringComparison.Ordinal))
                {
                    throw new HttpRequestException("S3: " + (S3BackupStore.Value(completed, "Message") ??
                                                             S3BackupStore.Value(completed, "Code") ??
                                                             "the upload was not completed"));
                }
            }
            catch
            {
                // Otherwise a failed copy keeps paying for parts until the cleanup rule works.
                try
                {
                    using HttpResponseMessage aborted = await this.SendAsync(HttpMethod.Delete, name,
                        [
                            ("uploadId", upload)
                        ], (byte[])[], CancellationToken.None);
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                }
                // The original exception is rethrown after a best-effort abort. The abort uses
                // CancellationToken.None so it still runs when cancellation caused the failure.
                throw;
            }
        }
    }

    /// <summary>
    /// HEAD with notFound set lets a 404 come back as a response, which becomes null. ContentLength
    /// can itself be null if the server omits it.
    /// </summary>
    public async Task<long?> SizeAsync(string name, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response =
            await this.SendAsync(HttpMethod.Head, name, [], (byte[])[], cancellationToken, notFound: true);
        return
            response.StatusCode == HttpStatusCode.NotFound
                ? null
                : response.Content.Headers.ContentLength;
    }

    /// <summary>
    /// Pages through ListObjectsV2 results until no continuation token remains.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        List<string> names = [];
        string? token = null;
        do
        {
            List<(string Name, string Value)> query =
                [("list-type", "2"), ("prefix", this.Folder + prefix)];
            if (token is not null)
            {
                query.Add(("continuation-token", token));
            }

            using HttpResponseMessage response =
                await this.SendAsync(HttpMethod.Get, null, query, (byte[])[], cancellationToken);
            XElement?
                root = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)).Root;
            // Keeps only objects directly inside Folder. With Folder "a/" and prefix "db", the key
            // "a/db-1.gz" yields "db-1.gz", while "a/db/x" is dropped because its name still
            // contains '/'.
            names.AddRange(root!.Descendants().Where(e => e.Name.LocalName == "Contents")
                .Select(e => e.Elements().First(x => x.Name.LocalName == "Key").Value)
                .Where(key => key.StartsWith(this.Folder, StringComparison.Ordinal))
                .Select(key => key[this.Folder.Length..]).Where(name => !name.Contains('/')));
            token = root.Elements().FirstOrDefault(e => e.Name.LocalName == "NextContinuationToken")?.Value;
        } while (!string.IsNullOrEmpty(token));

        return names;
    }

    /// <summary>
    /// A 404 is accepted, so deleting an object that is already gone completes without an error.
    /// </summary>
    public async Task DeleteAsync(string name, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response =
            await this.SendAsync(HttpMethod.Delete, name, [], (byte[])[], cancellationToken, notFound: true);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string? name,
        IReadOnlyList<(string Name, string Value)> query, ReadOnlyMemory<byte> body, CancellationToken cancellationToken,
        bool notFound = false)
    {
        // The request is rebuilt on every attempt because an HttpRequestMessage cannot be sent
        // twice and the signature carries a timestamp. Delays are 1, 4 and 9 seconds. A failure on
        // attempt 4 propagates.
        for (int attempt = 1;; attempt++)
        {
            using HttpRequestMessage request = this.Request(method, name, query, body);
            HttpResponseMessage response;
            try
            {
                // Only the headers are awaited here. On success the caller owns the response and
                // reads the body from it.
                response = await this.http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
            }
            catch (HttpRequestException) when (attempt < S3BackupStore.Attempts)
            {
                await Task.Delay(TimeSpan.FromSeconds(attempt * attempt), cancellationToken);
                continue;
            }

            if (response.IsSuccessStatusCode || (notFound && response.StatusCode == HttpStatusCode.NotFound))
            {
                return response;
            }

            using (response)
            {
                // Only 5xx responses are retried. A 4xx response fails at once with the Code and
                // Message parsed from the error XML.
                if ((int)response.StatusCode >= 500 && attempt < S3BackupStore.Attempts)
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt * attempt), cancellationToken);
                    continue;
                }

                string text = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new
                    HttpRequestException($"S3: {(int)response.StatusCode} {S3BackupStore.Value(text, "Code") ?? response.ReasonPhrase} {S3BackupStore.Value(text, "Message")}"
                        .Trim());
            }
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string? name,
        IReadOnlyList<(string Name, string Value)> query, ReadOnlyMemory<byte> body)
    {
        Uri service = this.Service;
        // A non-default port stays in the host value because the host header is part of the
        // signature.
        string host = service.IsDefaultPort ? service.Host : $"{service.Host}:{service.Port}";
        string path = name is null ? "" : this.Folder + name;
        // The key is encoded with its slashes kept, so folder separators stay literal in the
        // signed path.
        string absolute = "/" + S3Signature.Encode(path, false);
        // Path style puts the bucket in the path. Otherwise the bucket becomes a subdomain of the
        // endpoint host.
        if (this.options.PathStyle)
        {
            absolute = "/" + S3Signature.Encode(this.options.Bucket, true) + absolute;
        }
        else
        {
            host = this.options.Bucket + "." + host;
        }

        string canonicalQuery = S3Signature.Query(query);
        DateTimeOffset now = this.clock.GetUtcNow();
        // A bodiless request hashes an empty span, which gives the fixed SHA-256 of empty input.
        string payload = Convert.ToHexStringLower(SHA256.HashData(body.Span));
        // Ordinal sorting gives the order the signature needs for its header list. The host header
        // itself is produced by HttpClient from the URI, which carries the same host.
        SortedDictionary<string, string> headers = new(StringComparer.Ordinal)
        {
            ["host"] = host,
            ["x-amz-content-sha256"] = payload,
            ["x-amz-date"] = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
        };
        HttpRequestMessage request = new(method, $"{service.Scheme}://{host}{absolute}" +
                                                 (canonicalQuery.Length > 0 ? "?" + canonicalQuery : ""));
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payload);
        request.Headers.TryAddWithoutValidation("x-amz-date", headers["x-amz-date"]);
        request.Headers.TryAddWithoutValidation("Authorization",
            S3Signature.Authorization(method.Method, absolute, canonicalQuery, headers, payload, now, this.Region,
                this.options.AccessKey ?? "", this.options.Secret ?? ""));
        // Only PUT and POST carry content. GET, HEAD and DELETE go out bodiless, matching the
        // empty-body hash they were signed with.
        if (method == HttpMethod.Put || method == HttpMethod.Post)
        {
            request.Content = new ReadOnlyMemoryContent(body);
        }

        return request;
    }

    /// <summary>
    /// Returns the text of the first element with the given local name, at any depth. It returns
    /// null when the name is absent or the text is not well-formed XML, such as an empty body.
    /// </summary>
    private static string? Value(string xml, string element)
    {
        try
        {
            return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Value;
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
