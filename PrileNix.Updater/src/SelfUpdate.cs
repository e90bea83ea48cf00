using System.IO.Compression;

namespace PrileNix.Updater;

/// <summary>
/// Replacement of the updater itself.
///
/// The tool of a package is first staged beside the installed one; ApplyAsync then checks that the staged
/// binary runs and moves its files into the updater folder.
/// </summary>
/// <remarks>
/// A package whose tool equals the installed one is not staged.
/// </remarks>
public static class SelfUpdate
{
    public const string PackageFolder = "updater";
    private const string OldSuffix = ".old";

    public static string Platform => OperatingSystem.IsWindows() ? "windows" : "linux";
    public static string ProgramName => OperatingSystem.IsWindows() ? "tfc-update.exe" : "tfc-update";

    public static string FolderOf(string root) => Path.Combine(root, PackageFolder);
    public static string StagedOf(string root) => Path.Combine(root, "updater.new");

    /// Stages the tool of the package — it stays until ApplyAsync switches it over.
    public static bool Stage(string package, string root)
    {
        // Any earlier stage is removed first, so old and new files never mix.
        Discard(root);
        var source = Path.Combine(package, PackageFolder, Platform);
        // Nothing is staged when the package has no tool for this platform, no updater is
        // installed, or the files are identical.
        if (!File.Exists(Path.Combine(source, ProgramName)) || !Directory.Exists(FolderOf(root)) || Same(source, FolderOf(root)))
            return false;

        foreach (var relative in Files(source))
        {
            var target = Path.Combine(StagedOf(root), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, relative), target);
        }
        // Mode 755 lets ApplyAsync run the staged binary.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(StagedOf(root), ProgramName),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return true;
    }

    public static void Discard(string root)
    {
        if (Directory.Exists(StagedOf(root))) Directory.Delete(StagedOf(root), recursive: true);
    }

    public static async Task<bool> ApplyAsync(string root, ICommandRunner commands, Action<string> log, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(StagedOf(root)))
            return false;

        try
        {
            // Runs before Replace, so an exception here leaves the installed files untouched.
            var version = await commands.RunAsync(Path.Combine(StagedOf(root), ProgramName), ["version"], cancellationToken: cancellationToken);
            Replace(root);
            log("The updater was replaced: " + version.Trim() + ".");
            return true;
        }
        catch (Exception e)
        {
            log("  ! the updater stays as it was: " + e.Message);
            return false;
        }
        finally
        {
            // The stage is removed whether or not it was applied. A later run needs a new Stage.
            Discard(root);
        }
    }

    /// Folder against folder. The installed files are renamed aside with a mark, the staged ones moved in; on failure
    /// both steps are undone. The marked files stay — the running binary may still hold them.
    private static void Replace(string root)
    {
        var folder = FolderOf(root);
        // A fresh mark per run keeps names apart from marked files still held from earlier runs,
        // e.g. "tfc-update" becomes "tfc-update.1a2b3c4d.old".
        var mark = "." + Guid.NewGuid().ToString("N")[..8] + OldSuffix;
        var marked = new List<string>();
        var staged = new List<string>();
        try
        {
            // Files marked by earlier runs stay where they are.
            foreach (var relative in Files(folder).Where(f => !f.EndsWith(OldSuffix, StringComparison.Ordinal)))
            {
                var path = Path.Combine(folder, relative);
                File.Move(path, path + mark);
                marked.Add(path);
            }
            foreach (var relative in Files(StagedOf(root)))
            {
                var target = Path.Combine(folder, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Path.Combine(StagedOf(root), relative), target);
                staged.Add(target);
            }
        }
        catch
        {
            // Rollback: the moved-in files are removed and the marked ones renamed back. The
            // rethrow lets ApplyAsync log the failure and keep the old updater.
            staged.ForEach(File.Delete);
            marked.ForEach(path => File.Move(path + mark, path));
            throw;
        }
    }

    /// Deletes the marked files of an earlier replacement; those still held stay for a later run.
    public static void CleanUp(string root)
    {
        if (!Directory.Exists(FolderOf(root))) return;
        // The list is taken before deleting. Files still in use are skipped silently.
        foreach (var file in Directory.EnumerateFiles(FolderOf(root), "*.old", SearchOption.AllDirectories).ToList())
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static List<string> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).ToList();

    private static bool Same(string first, string second)
    {
        var relatives = Files(first);
        // Marked files in the installed folder are not counted. The folders match when the counts
        // are equal and every staged file exists there with the same hash.
        return relatives.Count == Files(second).Count(f => !f.EndsWith(OldSuffix, StringComparison.Ordinal)) &&
               relatives.All(f => File.Exists(Path.Combine(second, f)) && TrialPaths.Hash(Path.Combine(first, f)) == TrialPaths.Hash(Path.Combine(second, f)));
    }
}
