/*
 * Tells Sales when a document's contents or notes may not be edited because of its KSeF
 * submission, and when to show a warning. The edit guard reads the document's submission without
 * tracking. The offline handler reacts to content or notes changes by unfreezing a tracked
 * submission, which invalidates its offline printout.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Informuje Sprzedaż, kiedy dokument jest w drodze do KSeF albo wysłany, bo opisu pozycji nie da się zmienić.
/// </summary>
public sealed class SentDocumentGuard(KsefDbContext db, IHttpContextAccessor? http = null) : ISalesDocumentEditGuard
{
    /// <summary>
    /// Checks are made in order: no submission allows the edit, an accepted one blocks with the
    /// KSeF number, and an unfrozen one allows it. A frozen one blocks if handed over for later
    /// sending, and otherwise blocks unless the current user has the ksef.change_offline claim.
    /// </summary>
    public async Task<(string Tag, string Argument)?> BlockReasonAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var submission = await SubmissionAsync(documentId, cancellationToken);
        if (submission is null) return null;
        if (submission.Status is KsefSubmissionStatus.Accepted) return ("document_in_ksef", submission.KsefNumber);
        if (!submission.IsFrozen) return null;
        if (submission.OfflineMode is KsefOfflineMode.Later) return ("ksef_document_handed_over", submission.DocumentNumber);

        // With no HTTP context the comparison is false, so the frozen document stays blocked.
        return http?.HttpContext?.User.HasClaim("permission", "ksef.change_offline") == true ? null
            : ("ksef_document_frozen", submission.DocumentNumber);
    }

    /// <summary>
    /// Notes follow exactly the same rules as the document contents.
    /// </summary>
    public Task<(string Tag, string Argument)?> NotesBlockReasonAsync(Guid documentId,
        CancellationToken cancellationToken = default) => BlockReasonAsync(documentId, cancellationToken);

    /// <summary>
    /// Warns about any frozen submission, even when BlockReasonAsync let the edit through via the
    /// permission claim.
    /// </summary>
    public async Task<(string Tag, string Argument)?> WarningAsync(Guid documentId, CancellationToken cancellationToken = default)
    {
        var submission = await SubmissionAsync(documentId, cancellationToken);
        return submission?.IsFrozen == true ? ("ksef_document_frozen", submission.DocumentNumber) : null;
    }

    /// <summary>
    /// With several submissions for one document, only the first one returned is considered, since
    /// no order is given.
    /// </summary>
    private Task<KsefSubmission?> SubmissionAsync(Guid documentId, CancellationToken cancellationToken)
        => db.Submissions.AsNoTracking().FirstOrDefaultAsync(s => s.DocumentId == documentId, cancellationToken);
}

/// <summary>
/// Gdy zmieni się dokument wystawiony offline, druk do wysłania robi się z nowa.
/// </summary>
internal sealed class OfflineFileHandler(KsefDbContext db, ILogger<OfflineFileHandler> logger)
    : IDomainEventHandler<SalesDocumentChangedEvent>, IDomainEventHandler<SalesDocumentNotesChangedEvent>
{
    public Task HandleAsync(SalesDocumentChangedEvent domainEvent, CancellationToken cancellationToken) =>
        UnfreezeAsync(domainEvent.DocumentId, cancellationToken);

    public Task HandleAsync(SalesDocumentNotesChangedEvent domainEvent, CancellationToken cancellationToken) =>
        UnfreezeAsync(domainEvent.DocumentId, cancellationToken);

    private async Task UnfreezeAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // The submission is loaded with tracking so that changes made by Unfreeze can be saved
        // with the context, and a warning is logged only when it returns true.
        var submission = await db.Submissions.FirstOrDefaultAsync(s => s.DocumentId == documentId, cancellationToken);
        if (submission?.Unfreeze() == true)
            logger.LogWarning("KSeF: invoice {Number} changed after it was printed offline – the printout is void, its file is made anew", submission.DocumentNumber);
    }
}
