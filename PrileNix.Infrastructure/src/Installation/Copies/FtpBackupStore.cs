using System.Net;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Keeps the backups on an FTP service.
/// </summary>
public sealed class FtpBackupStore : IBackupStore
{
    const int Buffer = 256 * 1024;
    /// <summary>
    /// Each connect and response waits at most 60 seconds; WaitAsync only stops waiting and leaves
    /// the request itself running.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(60);

    private readonly BackupTargetOptions options;

    public FtpBackupStore(BackupTargetOptions options)
    {
        this.options = options;
    }

    /// <inheritdoc />
    public async Task UploadAsync(string name, string file, CancellationToken cancellationToken)
    {
        // The folders of Path are made one level at a time before the file is sent.
        await CreateFoldersAsync(cancellationToken);

        // Not complete until the last byte is there so it has the final name at the end
        var part = name + ".part";

        var upload = Request(part, WebRequestMethods.Ftp.UploadFile);

        await using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true))
        await using (var output = await upload.GetRequestStreamAsync().WaitAsync(CommandTimeout, cancellationToken))
        {
            await input.CopyToAsync(output, Buffer, cancellationToken);
        }

        // The upload counts as done only once the service answers after the stream is closed.
        using (await ResponseAsync(upload, cancellationToken)) { }

        // SizeAsync returns null only when the service reports the file as unavailable.
        if (await SizeAsync(name, cancellationToken) is not null)
        {
            // A retry uploaded on top of a copy the other instance had already finished - the rename needs the target free
            await DeleteAsync(name, cancellationToken);
        }

        var rename = Request(part, WebRequestMethods.Ftp.Rename);

        rename.RenameTo = name;

        using (await ResponseAsync(rename, cancellationToken)) { }
    }

    /// <inheritdoc />
    public async Task<long?> SizeAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await ResponseAsync(Request(name, WebRequestMethods.Ftp.GetFileSize), cancellationToken);

            return response.ContentLength;
        }
        catch (WebException exception) when (NotThere(exception))
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        try
        {
            // An empty name addresses the destination folder itself; a missing folder is read as
            // an empty list.
            using var response = await ResponseAsync(Request("", WebRequestMethods.Ftp.ListDirectory), cancellationToken);

            using var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);

            var lines = await reader.ReadToEndAsync(cancellationToken);

            // Splitting on line feeds and trimming also drops the carriage returns of CRLF
            // listings.
            return lines.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)

                // Some services list the path as well
                .Select(line => line[(line.LastIndexOf('/') + 1)..])

                .Where(name => name.StartsWith(prefix, StringComparison.Ordinal))

                .Distinct()

                .ToList();
        }
        catch (WebException exception) when (NotThere(exception))
        {
            return [];
        }
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string name, CancellationToken cancellationToken)
    {
        // Unlike the folder store, deleting a missing file throws here.
        using var response = await ResponseAsync(Request(name, WebRequestMethods.Ftp.DeleteFile), cancellationToken);
    }

    // The service maintains the storage itself, like the folder destination
    private async Task CreateFoldersAsync(CancellationToken cancellationToken)
    {
        // An absolute path on the server, a relative one after the place the account starts with
        var absolute = options.Path?.StartsWith('/') ?? false;

        var path = "";

        foreach (var folder in Segments())
        {
            // Each pass adds one level, so a/b/c creates a, then a/b, then a/b/c.
            path = path.Length == 0 ? folder : path + "/" + folder;

            try
            {
                using (await ResponseAsync(Create(Address(absolute, path), WebRequestMethods.Ftp.MakeDirectory), cancellationToken)) { }
            }
            catch (WebException exception) when (NotThere(exception))
            {
                // The folder is already there
            }
        }
    }

    /// <summary>
    /// Empty segments are dropped, so leading, trailing or doubled slashes make no empty folders.
    /// </summary>
    private IEnumerable<string> Segments() => (options.Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private FtpWebRequest Request(string name, string method)
    {
        var absolute = options.Path?.StartsWith('/') ?? false;

        return Create(Address(absolute, string.Join('/', Segments().Append(name).Where(s => s.Length > 0))), method);
    }

    // Escaped per segment so the path separators survive
    private Uri Address(bool absolute, string path) =>
        new($"ftp://{options.Host}:{options.Port ?? 21}/{(absolute ? "%2F" : "")}{string.Join('/', path.Split('/').Select(segment => Uri.EscapeDataString(segment)))}");

    private FtpWebRequest Create(Uri address, string method)
    {
        var request = (FtpWebRequest)WebRequest.Create(address);

        request.Method = method;
        // Without a user name the login is anonymous with an empty password.
        request.Credentials = new NetworkCredential(options.UserName ?? "anonymous", options.Secret ?? "");
        request.EnableSsl = options.Tls;
        // Binary mode keeps the copy byte for byte; in passive mode the service opens the data
        // port and the client connects to it.
        request.UseBinary = true;
        request.UsePassive = true;

        // One connection is enough for a schedule of it, and a reused connection would share a data channel with it
        request.KeepAlive = false;

        return request;
    }

    private static async Task<FtpWebResponse> ResponseAsync(FtpWebRequest request, CancellationToken cancellationToken) =>
        (FtpWebResponse)await request.GetResponseAsync().WaitAsync(CommandTimeout, cancellationToken);

    /// <summary>
    /// Only these status codes count as absent; any other failure, a timeout included, still
    /// throws.
    /// </summary>
    private static bool NotThere(WebException exception) => exception.Response is FtpWebResponse
    {
        StatusCode:

        FtpStatusCode.ActionNotTakenFileUnavailable or
        FtpStatusCode.ActionNotTakenFileUnavailableOrBusy or
        FtpStatusCode.ActionNotTakenFilenameNotAllowed
    };
}
