using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Folder w ramach konta. <see cref="LocalSentPath"/> to syntetyczny folder na wiadomości wysłane.
/// </summary>
public sealed class MailFolder
{
    /// <summary>
    /// A synthetic path for locally stored sent messages rather than a server folder.
    /// </summary>
    public const string LocalSentPath = "~sent";

    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid AccountId { get; set; }
    /// <summary>
    /// Must be unique within an account, because the (AccountId, Path) index is unique.
    /// </summary>
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public MailFolderKind Kind { get; set; }
    /// <summary>UIDVALIDITY z ostatnio zsynchronizowanego stanu.</summary>
    public long UidValidity { get; set; }
    /// <summary>
    /// Folder ma pełny, zweryfikowany stan.
    /// </summary>
    public bool Complete { get; set; }
}
