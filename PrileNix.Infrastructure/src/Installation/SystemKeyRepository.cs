using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// The signing keys of ASP.NET Data Protection in the system database – <b>not</b> in the
/// local folder of the host: on a multi-machine cloud every machine has to see the keys of
/// the others.
///
/// <para>The host series 2026.1 wrote the keys to a local folder – whoever updates to the
/// series 2027 may not lose these keys (this would log out the users and would make the
/// secrets stored with the data protector undecryptable). The folder is therefore taken over
/// into the database on the first read (idempotent), and a new key goes out to the folder too
/// (compatibility upon rolling back; without a folder nothing is written there).</para>
/// </summary>
public sealed class SystemKeyRepository : IXmlRepository
{
    private readonly SystemDatabase _system;
    private readonly string? _folder;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    /// <summary>
    /// Set under _gate before the import runs, so the folder is imported at most once per instance,
    /// even if that import throws.
    /// </summary>
    private bool _synced;

    public SystemKeyRepository(SystemDatabase system, string? folder, ILogger logger)
    {
        _system = system;
        _folder = folder;
        _logger = logger;
    }

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        // The old folder is imported first, so its keys already appear in this first result.
        SyncFolder();
        using var db = _system.CreateContext();
        return db.DataProtectionKeys
            .AsNoTracking()
            .OrderBy(k => k.Id)
            .Select(k => k.Xml)
            .ToList()
            .Select(x => XElement.Parse(x))
            .ToList();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        // A key element without an id attribute is stored under its friendly name.
        var keyId = KeyIdOf(element) ?? friendlyName;

        using (var db = _system.CreateContext())
        {
            // An id that is already stored is not inserted again, but the file below is still
            // written.
            if (!db.DataProtectionKeys.Any(k => k.KeyId == keyId))
            {
                db.DataProtectionKeys.Add(new DataProtectionKeyRecord
                {
                    KeyId = keyId,
                    Xml = element.ToString(SaveOptions.DisableFormatting),
                    CreatedAt = DateTimeOffset.UtcNow,
                });
                db.SaveChanges();
            }
        }

        if (_folder is null)
        {
            return;
        }

        // The database row is already saved, so a failed folder write is only logged and never
        // fails the store.
        try
        {
            Directory.CreateDirectory(_folder);
            // A repeated id overwrites the same file.
            element.Save(Path.Combine(_folder, $"key-{keyId}.xml"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex,
                "A key of Data Protection could not be written into the folder {Folder} (it is in the system database)", _folder);
        }
    }

    private void SyncFolder()
    {
        lock (_gate)
        {
            // Without a folder there is nothing to import, but the flag is still set, so the check
            // happens once.
            if (_synced || _folder is null || !Directory.Exists(_folder))
            {
                _synced = true;
                return;
            }

            _synced = true;

            using var db = _system.CreateContext();
            var existing = db.DataProtectionKeys.Select(k => k.KeyId).ToHashSet(StringComparer.Ordinal);
            var added = 0;

            foreach (var file in Directory.EnumerateFiles(_folder, "*.xml"))
            {
                XElement element;
                try
                {
                    element = XElement.Load(file);
                }
                catch (Exception ex) when (ex is IOException or System.Xml.XmlException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex,
                        "The key file {File} of Data Protection could not be read", file);
                    continue;
                }

                var keyId = KeyIdOf(element);
                // Files without an id, and ids already in the database or in an earlier file, are
                // skipped; ids are compared ordinally.
                if (keyId is null || !existing.Add(keyId))
                {
                    continue;
                }

                db.DataProtectionKeys.Add(new DataProtectionKeyRecord
                {
                    KeyId = keyId,
                    Xml = element.ToString(SaveOptions.DisableFormatting),
                    CreatedAt = DateTimeOffset.UtcNow,
                });
                added++;
            }

            // All new keys go in one save, and none is made when nothing was added.
            if (added > 0)
            {
                db.SaveChanges();
                _logger.LogInformation(
                    "{Count} key(s) of Data Protection taken over from {Folder} into the system database", added, _folder);
            }
        }
    }

    /// <summary>The id attribute of a &lt;key&gt; element of Data Protection.</summary>
    private static string? KeyIdOf(XElement element) => element.Attribute("id")?.Value;

    /// <summary>
    /// The local folder of the signing keys: the configured path, otherwise the default folder
    /// Data Protection used on this machine (local app data on Windows, HOME elsewhere).
    /// </summary>
    public static string? FolderOf(string? keysPath)
    {
        if (!string.IsNullOrWhiteSpace(keysPath))
        {
            // A relative path is resolved against the current directory.
            return Path.GetFullPath(keysPath);
        }

        if (OperatingSystem.IsWindows()
            && Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) is { Length: > 0 } local)
        {
            return Path.Combine(local, "ASP.NET", "DataProtection-Keys");
        }

        // Until now, the host wrote the keys to the user directory (HOME) even in a container – without this
        // fallback its keys would get orphaned because of the path change.
        return Environment.GetEnvironmentVariable("HOME") is { Length: > 0 } home
            ? Path.Combine(home, ".aspnet", "DataProtection-Keys")
            : null;
    }
}
