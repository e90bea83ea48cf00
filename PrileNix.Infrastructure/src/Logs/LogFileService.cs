using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using PrileNix.Contracts.Logs;
using PrileNix.Domain;

namespace PrileNix.Infrastructure.Logs;

/// <summary>
/// The log files the host writes (Serilog's file sink) in <c>Logs:FilesPath</c>, taken relative to
/// the content root (<c>logs</c> when unset). Only plain file names of that folder are served, so a
/// name can never reach outside it.
/// </summary>
public sealed class LogFileService(IConfiguration configuration, IHostEnvironment environment)
{
    private string Folder => Path.GetFullPath(configuration["Logs:FilesPath"] is { Length: > 0 } path ? path : "logs",
        environment.ContentRootPath);

    /// <summary>The log files, newest first.</summary>
    public IReadOnlyList<LogFileDto> List() => !Directory.Exists(Folder)
        ? []
        : new DirectoryInfo(Folder).EnumerateFiles("*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new LogFileDto(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
            .ToList();

    /// <summary>The last <paramref name="lines"/> lines (1–5000) of a file.</summary>
    public async Task<LogFileTailDto> TailAsync(string name, int lines, CancellationToken cancellationToken)
    {
        var file = Resolve(name);
        var count = Math.Clamp(lines, 1, 5000);
        var tail = new Queue<string>(count);
        var truncated = false;
        await using (var stream = OpenRead(file.FullName))
        using (var reader = new StreamReader(stream))
        {
            while (await reader.ReadLineAsync(cancellationToken) is { } line)
            {
                if (tail.Count == count)
                {
                    tail.Dequeue();
                    truncated = true;
                }
                tail.Enqueue(line);
            }
        }
        return new LogFileTailDto(file.Name, file.Length, tail.ToList(), truncated);
    }

    /// <summary>The whole file to download; the stream is the caller's to dispose.</summary>
    public Stream Open(string name, out string displayName)
    {
        var file = Resolve(name);
        displayName = file.Name;
        return OpenRead(file.FullName);
    }

    private FileInfo Resolve(string name)
    {
        // The sink keeps writing the current file, so only names listed in the folder are taken.
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name
            || !name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException("LogFile", name ?? "");
        var file = new FileInfo(Path.Combine(Folder, name));
        return file.Exists ? file : throw new NotFoundException("LogFile", name);
    }

    private static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
