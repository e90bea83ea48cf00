namespace PrileNix.Contracts.Server;

/// <summary>
/// Source-backed attachments carry an empty PrintDefinition; the File factory below is the
/// shorthand that keeps that rule.
/// </summary>
public sealed record NotificationAttachment(string PrintDefinition, Guid RecordId)
{
    /// <summary>
    ///     When set, the file behind this attachment is looked up through the registered
    ///     <see cref="NotificationFileSource" /> under this key instead of being stored in the
    ///     notification record — for documents that don't live in an <see cref="IFile" />, such as
    ///     product photos. The <see cref="PrintDefinition" /> must be empty in that case.
    /// </summary>
    public string? Source { get; init; }

    /// <summary>
    /// Builds a Source attachment with PrintDefinition already empty.
    /// </summary>
    public static NotificationAttachment File(string source, Guid recordId) => new("", recordId)
    {
        Source = source
    };
}
