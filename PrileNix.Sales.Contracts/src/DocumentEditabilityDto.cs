namespace PrileNix.Sales.Contracts;

/// <summary>
/// The effective-editability read model. <see cref="Reason"/> is a client-localization tag paired with
/// <see cref="ReasonArgument"/>.
/// </summary>
public sealed record DocumentEditabilityDto(bool Editable, string? Reason, string? ReasonArgument)
{
    /// <summary>
    /// Kept apart from Editable so notes can stay editable on an otherwise read-only document.
    /// </summary>
    public bool NotesEditable { get; init; }

    public bool RemovalCancels { get; init; }

    public string? Warning { get; init; }

    public string? WarningArgument { get; init; }
}

/// <summary>
/// Contributes a reason a document is read-only. Null = contributes nothing.
/// </summary>
public interface ISalesDocumentEditGuard
{
    /// <summary>
    /// Null means this guard does not block. A value supplies a localization tag and its argument.
    /// </summary>
    Task<(string Tag, string Argument)?> BlockReasonAsync(Guid documentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A reason the document's notes are read-only. Default null.
    /// </summary>
    Task<(string Tag, string Argument)?> NotesBlockReasonAsync(Guid documentId, CancellationToken cancellationToken = default) => Task.FromResult<(string Tag, string Argument)?>(null);

    /// <summary>
    /// A non-locking informational banner tag. Default null.
    /// </summary>
    Task<(string Tag, string Argument)?> WarningAsync(Guid documentId, CancellationToken cancellationToken = default) => Task.FromResult<(string Tag, string Argument)?>(null);
}
