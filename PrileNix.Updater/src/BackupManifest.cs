using System.IO.Compression;
using System.Text.Json;

namespace PrileNix.Updater;

/// <summary>The description of a backup.</summary>
public sealed record BackupManifest(string From, string To, DateTimeOffset At, List<BackupEntry> Databases);
