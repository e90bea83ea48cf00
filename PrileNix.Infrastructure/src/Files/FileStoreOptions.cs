/*
 * Binds the "Files" configuration section; Root defaults to the relative path data/files.
 */
namespace PrileNix.Infrastructure.Files;

public sealed class FileStoreOptions
{
    public const string Section = "Files";

    public string Root { get; set; } = "data/files";
}
