using PrileNix.Contracts.Api;

namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// The parameters of the destination of the copies of the installation, marked up.
/// </summary>
/// <param name="Kind">The kind of the storage.</param>
/// <param name="Path">The folder, bucket or key prefix.</param>
/// <param name="Host">The host of the FTP service.</param>
/// <param name="Port">The port of the FTP service.</param>
/// <param name="UserName">The account of the FTP service.</param>
/// <param name="Tls">Whether to connect encrypted, explicitly.</param>
/// <param name="Endpoint">The endpoint of the S3 service.</param>
/// <param name="Region">The region of the bucket.</param>
/// <param name="Bucket">The bucket.</param>
/// <param name="AccessKey">The identifier of the key.</param>
/// <param name="PathStyle">The bucket is addressed after the path, like the self-hosted services.</param>
/// <param name="Secret">The password or the key — never disclosed.</param>
public sealed record BackupTargetOptions
(
    BackupTargetKind Kind,
    string Path,
    string? Host = null,
    int? Port = null,
    string? UserName = null,
    bool Tls = true,
    string? Endpoint = null,
    string? Region = null,
    string? Bucket = null,
    string? AccessKey = null,
    bool PathStyle = false,
    string? Secret = null
);
