using System.Diagnostics;
using PrileNix.Contracts.Plugins;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// The <c>app</c> folder and its backup copy (<c>app.previous</c>).
/// On an update, files that the installation added itself are carried over. These are files that
/// neither the package nor the old release brought.
/// </summary>
public sealed class AppFiles(string root) {
  public string Root { get; } = Path.GetFullPath(root);
  public string App => Path.Combine(Root, "app");
  public string Previous => Path.Combine(Root, "app.previous");
  public string Plugins => Path.Combine(App, "plugins");

  /// <summary>The version of the installed <c>app</c> folder.</summary>
  public string InstalledVersion(byte[]? publicKey)
    => VersionOf(App, publicKey);

  /// <summary>
  /// The version of an app folder. It is taken from the signed release first, and otherwise from
  /// the product version of <c>PrileNix.Contracts.dll</c>.
  /// </summary>
  public static string VersionOf(string appFolder, byte[]? publicKey) {
    // A signed release wins. Without one, or without a key that verifies it, the DLL's version is
    // used.
    if (ReleaseSignature.ReadInstalled(appFolder, publicKey) is { } signed)
      return signed.Release.Version;

    var code = Path.Combine(appFolder, "PrileNix.Contracts.dll");
    var measured = File.Exists(code) ? FileVersionInfo.GetVersionInfo(code).ProductVersion : null;
    // An empty product version also counts as no installation.
    if (measured is not { Length: > 0 } codeVersion)
      throw new InvalidOperationException("No installation in " + appFolder + " (PrileNix.Contracts.dll not found).");

    // The product version may carry build metadata after '+'.
    return codeVersion.Split('+')[0];
  }

  /// <summary>
  /// The installed plugins that the package does not bring. Only folders that hold their own
  /// <c>plugin.json</c> are counted.
  /// </summary>
  public List<PluginManifest> KeptPlugins(string packageApp) {
    if (!Directory.Exists(Plugins)) return [];

    var packagePlugins = Path.Combine(packageApp, "plugins");
    // Folder names are compared ignoring case, so "Foo" in the package replaces an installed
    // "foo".
    var brought = Directory.Exists(packagePlugins)
      ? Directory.GetDirectories(packagePlugins).Select(d => Path.GetFileName(d)).ToHashSet(StringComparer.OrdinalIgnoreCase)
      : new HashSet<string>();

    return [
      .. Directory.GetDirectories(Plugins)
        .Where(d => !brought.Contains(Path.GetFileName(d)) && File.Exists(Path.Combine(d, "plugin.json")))
        .Select(d => PluginLoader.ReadManifest(Path.Combine(d, "plugin.json"))),
    ];
  }

  /// <summary>
  /// The installation's own files in <paramref name="oldApp"/>. These are files that neither the
  /// package nor the old release brought.
  /// </summary>
  public static List<string> OwnFiles(string oldApp, IReadOnlyCollection<string>? oldReleaseFiles, IReadOnlySet<string> packageFiles) {
    // Without a release list nothing counts as released, so every file the package lacks is kept
    // as the installation's own.
    var released = oldReleaseFiles is null
      ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      : oldReleaseFiles.Where(f => f.StartsWith("app/", StringComparison.Ordinal)).Select(f => f[4..]).ToHashSet(StringComparer.OrdinalIgnoreCase);

    return [.. Directory.EnumerateFiles(oldApp, "*", SearchOption.AllDirectories)
      .Select(f => Path.GetRelativePath(oldApp, f).Replace('\\', '/'))
      .Where(f => !packageFiles.Contains(f) && !released.Contains(f))
      .Order(StringComparer.Ordinal)];
  }

  /// <summary>
  /// Swaps in the package. The current <c>app</c> becomes <c>app.previous</c>, and the package is copied
  /// to <c>app</c>. The installation's own files are then copied on top.
  /// </summary>
  /// <returns>The installation's own files that were carried over.</returns>
  public List<string> Swap(string packageApp, IReadOnlyCollection<string>? oldReleaseFiles) {
    var packageFiles = Directory.EnumerateFiles(packageApp, "*", SearchOption.AllDirectories)
      .Select(f => Path.GetRelativePath(packageApp, f).Replace('\\', '/'))
      .ToHashSet(StringComparer.OrdinalIgnoreCase);

    // The installation's own files are listed before the swap.
    var own = OwnFiles(App, oldReleaseFiles, packageFiles);

    // The older backup goes, and the current app becomes app.previous.
    if (Directory.Exists(Previous)) Directory.Delete(Previous, true);
    // The old app is moved, not deleted. If copying the package fails, Restore can still put it
    // back.
    Directory.Move(App, Previous);
    Copy(packageApp, App);
    // … and on top of the package, the installation's own files.
    Copy(Previous, App, only: own);

    return own;
  }

  /// <summary>Puts <c>app.previous</c> back in place of <c>app</c>.</summary>
  public void Restore() {
    if (!Directory.Exists(Previous)) throw new InvalidOperationException("There is no previous version in " + Previous + ".");

    // The current app is discarded, not kept. After one restore there is no previous version left.
    if (Directory.Exists(App)) Directory.Delete(App, true);
    Directory.Move(Previous, App);
  }

  private static void Copy(string source, string target, IReadOnlyCollection<string>? only = null) {
    foreach (var file in only ?? [.. Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(source, f))]) {
      var destination = Path.Combine(target, file);
      Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
      // Copy, not move: the source folder stays whole.
      File.Copy(Path.Combine(source, file), destination, overwrite: true);
    }
  }
}
