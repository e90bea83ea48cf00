namespace PrileNix.Contracts.Documents;

/// <summary>One notice a document raises against its delete - the permission, when set, names the relief that lets it pass.</summary>
public sealed record DeleteNotice(DeleteNoticeKind Kind, string Code, string? Argument = null)
{
    /// <summary>
    /// Null means no relief is needed, and the preview counts the notice as granted.
    /// </summary>
    public string? Permission { get; init; }
}
