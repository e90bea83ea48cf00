namespace PrileNix.Updater;

/// <summary>
/// How much RAM an update can use. On Linux the figure is the kernel's own
/// <c>MemAvailable</c> from <c>/proc/meminfo</c>; anywhere else the GC is asked.
/// </summary>
public static class Memory
{
    /// <summary>Free bytes, or <c>null</c> when they cannot be told.</summary>
    public static long? Available()
    {
        if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
        {
            var line = File.ReadLines("/proc/meminfo")
                .FirstOrDefault(l => l.StartsWith("MemAvailable:", StringComparison.Ordinal));
            // /proc/meminfo gives the figure in kB, so "MemAvailable: 2048 kB" yields 2048 * 1024
            // = 2097152 bytes.
            if (line is null || !long.TryParse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1], out var kilobytes))
                return null;
            return kilobytes * 1024L;
        }

        // A collection first, so the GC's figures are fresh.
        GC.Collect();
        var info = GC.GetGCMemoryInfo();
        // Null when either figure is zero.
        return info.TotalAvailableMemoryBytes > 0 && info.MemoryLoadBytes > 0
            ? info.TotalAvailableMemoryBytes - info.MemoryLoadBytes : null;
    }
}
