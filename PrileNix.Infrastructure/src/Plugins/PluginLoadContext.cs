using System.Reflection;
using System.Runtime.Loader;

namespace PrileNix.Infrastructure.Plugins;

/// <summary>
/// Isolated load context of a plugin. The context sees the plugin's own folder and
/// the load contexts of its dependencies, so a dependency's contract assembly is
/// returned as the same runtime type (not a second copy of it).
/// </summary>
internal sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly string _directory;
    private readonly AssemblyDependencyResolver _resolver;

    public PluginLoadContext(string pluginId, string mainAssemblyPath,
        IReadOnlyList<PluginLoadContext> dependencies) : base($"plugin:{pluginId}")
    {
        _directory = Path.GetDirectoryName(mainAssemblyPath)!;
        _resolver = new AssemblyDependencyResolver(mainAssemblyPath);
        Dependencies = dependencies;
    }

    public IReadOnlyList<PluginLoadContext> Dependencies { get; }

    /// <summary>Loaded from memory so the file itself is never locked.</summary>
    public Assembly LoadMainAssembly(string path) => LoadFromFile(path);

    /// <summary>
    /// Lookup order is host default context, then dependency folders, then the deps.json resolver,
    /// then this plugin's folder. Returning null leaves the runtime's default resolution.
    /// </summary>
    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // Assemblies the host can load come from its default context.
        try { return Default.LoadFromAssemblyName(assemblyName); }
        catch (FileNotFoundException) { }

        // Loading through the dependency's own context gives the same Assembly, and so the same
        // types, as that plugin sees.
        foreach (var dependency in Dependencies)
            if (dependency.Contains(assemblyName))
                return dependency.LoadFromAssemblyName(assemblyName);

        var path = _resolver.ResolveAssemblyToPath(assemblyName);
        if (path == null || !File.Exists(path))
            path = Path.Combine(_directory, assemblyName.Name + ".dll");
        return File.Exists(path) ? LoadFromFile(path) : null;
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        var path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        // IntPtr.Zero lets the runtime use its default native library probing.
        return path != null && File.Exists(path) ? LoadUnmanagedDllFromPath(path) : IntPtr.Zero;
    }

    /// <summary>
    /// Only checks this plugin's folder, not the folders of its own dependencies.
    /// </summary>
    private bool Contains(AssemblyName assemblyName)
        => File.Exists(Path.Combine(_directory, assemblyName.Name + ".dll"));

    private Assembly LoadFromFile(string path)
    {
        // The bytes are copied into memory, so the file is closed before loading. A .pdb beside it
        // is loaded for debug symbols.
        using var stream = new MemoryStream(File.ReadAllBytes(path));
        var pdb = Path.ChangeExtension(path, ".pdb");
        if (!File.Exists(pdb))
            return LoadFromStream(stream);
        using var symbols = new MemoryStream(File.ReadAllBytes(pdb));
        return LoadFromStream(stream, symbols);
    }
}
