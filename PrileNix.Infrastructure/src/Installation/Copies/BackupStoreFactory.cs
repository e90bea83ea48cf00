using System.Net.Http;
using PrileNix.Contracts.Api;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Opens the destination with the factory HTTP client — only the S3 destination works over the web, so only it
/// is the pooled, proxied and possibly mutual TLS secured one.
/// </summary>
public sealed class BackupStoreFactory : IBackupStoreFactory
{
    /// <summary>
    /// The name of the HTTP client the S3 store gets from CreateClient. The client's settings apply
    /// only if it is registered under this same string; the folder and FTP stores take no client.
    /// </summary>
    public const string HttpClientName = "backup";

    private readonly IHttpClientFactory http;
    private readonly TimeProvider clock;

    public BackupStoreFactory(IHttpClientFactory http, TimeProvider clock)
    {
        this.http = http;
        this.clock = clock;
    }

    /// <inheritdoc />
    public IBackupStore Create(BackupTargetOptions options) => options.Kind switch
    {
        BackupTargetKind.Folder => new FolderBackupStore(options.Path ?? ""),
        BackupTargetKind.Ftp => new FtpBackupStore(options),
        BackupTargetKind.S3 => new S3BackupStore(options, http.CreateClient(HttpClientName), clock),

        _ => throw new ArgumentOutOfRangeException(nameof(options))
    };
}
