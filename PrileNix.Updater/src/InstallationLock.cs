namespace PrileNix.Updater;

/// <summary>
/// One installation, one patch at a time: two of them over the same working
/// folder is what the <c>.new</c> lay-out races on, and over a live
/// installation it is two lots of binaries, two copies of the files under
/// edit, two services to bring up and down — no updater is written to survive
/// that. The file is held exclusively for the whole patch and released by
/// disposing, so a crash leaves a file that can be taken again.
/// </summary>
public static class InstallationLock
{
    public static IDisposable Take(string root)
    {
        Directory.CreateDirectory(root);
        try
        {
            // FileShare.None makes any second open fail with an IOException, caught below;
            // OpenOrCreate reuses a file a crash left behind. The caller holds the lock until it
            // disposes the stream.
            return new FileStream(Path.Combine(root, ".tfc-update.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException e)
        {
            throw new InvalidOperationException("Another update or trial of this installation is under way.", e);
        }
    }
}
