/*
 * Decides how a sales document's KSeF invoice may print and builds that print from FA(3) XML.
 * DecideAsync classifies a document once: it has an accepted submission, it is marked outside
 * KSeF, or it prints offline, and it may carry a block. BlockAsync returns only the block.
 * GetAsync throws on a block; otherwise it renders the XML and adds QR codes and notes for the
 * chosen way. Offline prints first freeze the submission through FreezeAsync. The provider and
 * rule classes connect this to the print framework, and the rule applies only to the
 * "ksef.invoice" definition.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Application;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Printing;

/// <summary>
/// Print data and blocks for a sales document against KSeF. The invoice PDF
/// is the module's own FA(3) rendering.
/// </summary>
internal sealed class KsefInvoicePrint(
    KsefDbContext db,
    ISalesDocumentReader documents,
    KsefSendService send,
    KsefEnvironment environment,
    KsefOfflineCertificate offlineCertificate,
    IUnitOfWork unitOfWork,
    TimeProvider clock)
{
    /// <summary>
    /// A null result means the document may print.
    /// </summary>
    public async Task<PrintBlock?> BlockAsync(Guid documentId, CancellationToken cancellationToken)
        => (await DecideAsync(documentId, cancellationToken)).Block;

    public async Task<PrintDocument> GetAsync(Guid documentId, PrintContext context, IStringLocalizer L,
        CancellationToken cancellationToken)
    {
        // The decision is evaluated again here rather than reused from an earlier BlockAsync call,
        // so state changes between the two calls are picked up.
        var decision = await DecideAsync(documentId, cancellationToken);
        if (decision.Block is { } block) throw new PrintBlockedException(block);
        var endpoint = await environment.GetAsync(cancellationToken);
        switch (decision.Way)
        {
            case Way.Accepted:
            {
                // SingleAsync throws if the accepted submission is gone or duplicated by now.
                var accepted = await db.Submissions.AsNoTracking()
                    .SingleAsync(s => s.DocumentId == documentId && s.Status == KsefSubmissionStatus.Accepted,
                        cancellationToken);
                var print = FaVisualization.Read(accepted.Xml, L, context.Culture);
                // The QR code uses the verification URL stored at acceptance and is labelled with
                // the KSeF number.
                print.Code = new PrintCode(KsefConfirmationPrintProvider.Qr(accepted.VerificationUrl),
                    accepted.KsefNumber, accepted.VerificationUrl);
                return print;
            }
            case Way.Outside:
            {
                // The XML is built fresh rather than read from a stored submission, and this print
                // gets a note but no QR code.
                var print = FaVisualization.Read(await send.XmlAsync(documentId,
                    await send.SellerNipAsync(cancellationToken), cancellationToken), L, context.Culture);
                print.Notes = Join(print.Notes, L["Ksef.Invoice.Outside"]);
                return print;
            }
            default:
            {
                // This branch covers Way.Offline. For an already frozen submission, the mode
                // passed in is the one stored at freezing.
                var submission = await FreezeAsync(documentId, decision.Mode, cancellationToken);
                var print = FaVisualization.Read(submission.Xml, L, context.Culture);
                // A total failure prints with its note only: no QR codes, and no certificate is
                // needed.
                if (submission.OfflineMode == KsefOfflineMode.TotalFailure)
                {
                    print.Notes = Join(print.Notes, L["Ksef.Invoice.TotalFailure"]);
                    return print;
                }
                // The verification URL is derived from the frozen submission's seller NIP, issue
                // date and XML hash, so every reprint gets the same code.
                var verificationUrl = FaXmlBuilder.VerificationUrl(endpoint.QrUrl, submission.SellerNip,
                    submission.IssueDate, submission.XmlHash);
                print.Code = new PrintCode(KsefConfirmationPrintProvider.Qr(verificationUrl), "OFFLINE", verificationUrl);
                // DecideAsync checked that the certificate exists, but it is loaded again here. If
                // it has disappeared since, the same block is raised.
                var certificate = await offlineCertificate.LoadAsync(cancellationToken)
                    ?? throw new PrintBlockedException(new PrintBlock("ksef_offline_certificate_missing"));
                using (certificate)
                {
                    var certificateUrl = KsefOfflineCertificate.CertificateUrl(endpoint.QrUrl, submission.SellerNip,
                        submission.XmlHash, certificate);
                    print.Codes.Add(new PrintCode(KsefConfirmationPrintProvider.Qr(certificateUrl), "CERTYFIKAT", null));
                }
                // The localisation key ends in the enum name, for example
                // Ksef.Invoice.Offline.Offline24.
                print.Notes = Join(print.Notes, L["Ksef.Invoice.Offline." + submission.OfflineMode.ToString()]);
                return print;
            }
        }
    }

    /// <summary>
    /// Read-only decision on how a document prints, evaluated once and acted on identically.
    /// </summary>
    private sealed record Decision(Way Way, KsefOfflineMode Mode, PrintBlock? Block);

    private enum Way
    {
        Accepted,
        Outside,
        Offline,
    }

    private async Task<Decision> DecideAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = await documents.GetAsync(documentId, cancellationToken)
            ?? throw new NotFoundException("SalesDocument", documentId);
        // A block always wins, so the Way and mode in this decision are never acted on.
        if (!KsefSendService.Sent.Contains(document.Type) || document.ArchiveSource != null)
            return new Decision(Way.Offline, KsefOfflineMode.None,
                new PrintBlock("ksef_not_invoice", document.Number));
        var submission = await db.Submissions.AsNoTracking().SingleOrDefaultAsync(
            s => s.DocumentId == documentId, cancellationToken);
        // Order matters: an accepted submission beats the OutsideKsef flag, and a frozen
        // submission keeps its stored mode whatever the current availability is.
        if (submission is { Status: KsefSubmissionStatus.Accepted }) return new Decision(Way.Accepted, KsefOfflineMode.None, null);
        if (document.OutsideKsef) return new Decision(Way.Outside, KsefOfflineMode.None, null);
        if (submission?.IsFrozen is true) return new Decision(Way.Offline, submission.OfflineMode, null);
        var state = await db.States.AsNoTracking().SingleOrDefaultAsync(s => s.Id == KsefState.SingleId, cancellationToken);
        // A missing state row or any unlisted availability falls back to Offline24.
        var mode = state?.Availability switch
        {
            KsefAvailability.TotalFailure => KsefOfflineMode.TotalFailure,
            KsefAvailability.Failure => KsefOfflineMode.Failure,
            KsefAvailability.Retrospectively => KsefOfflineMode.Retrospectively,
            _ => KsefOfflineMode.Offline24,
        };
        // The pattern's "or" binds first, so this reads (Offline24 or Retrospectively) and buyer
        // has a valid Polish NIP.
        if (mode is KsefOfflineMode.Offline24 or KsefOfflineMode.Retrospectively && HasPolishNip(document.CustomerTaxId))
            return new Decision(Way.Offline, mode, new PrintBlock("ksef_offline_buyer_nip", document.Number));
        // Only the non-total-failure modes need the certificate; it is loaded just to test that it
        // exists and is disposed at once.
        if (mode is not KsefOfflineMode.TotalFailure)
            using (var certificate = await offlineCertificate.LoadAsync(cancellationToken))
                if (certificate == null)
                    return new Decision(Way.Offline, mode, new PrintBlock("ksef_offline_certificate_missing"));
        return new Decision(Way.Offline, mode, null);
    }

    /// <summary>
    /// A frozen body as on paper — queued first, then frozen with its hash
    /// and the seller's NIP.
    /// </summary>
    private async Task<KsefSubmission> FreezeAsync(Guid documentId, KsefOfflineMode mode, CancellationToken cancellationToken)
    {
        // Enqueueing runs before the lookup below, which throws unless exactly one submission row
        // exists for the document.
        await send.EnqueueAsync(documentId, cancellationToken);
        var sellerNip = await send.SellerNipAsync(cancellationToken);
        var xml = await send.XmlAsync(documentId, sellerNip, cancellationToken);
        await unitOfWork.ExecuteAsync(async ct =>
        {
            var submission = await db.Submissions.SingleAsync(s => s.DocumentId == documentId, ct);
            // The hash is computed from the same XML string that is stored, and the timestamp
            // comes from the injected TimeProvider.
            submission.Freeze(mode, xml, FaXmlBuilder.Hash(xml), sellerNip, clock.GetUtcNow());
        }, cancellationToken);
        // The submission is read again, untracked, after the unit of work has committed the frozen
        // values.
        return await db.Submissions.AsNoTracking().SingleAsync(s => s.DocumentId == documentId, cancellationToken);
    }

    internal static bool HasPolishNip(string? taxId)
    {
        // For example, "pl 123-456-78 90" becomes "PL1234567890", then "1234567890", before the
        // length, digit and checksum tests.
        var id = (taxId ?? "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        if (id.StartsWith("PL", StringComparison.Ordinal)) id = id[2..];
        return id.Length == 10 && id.All(char.IsAsciiDigit) && KsefAnonymizer.IsValidNip(id);
    }

    /// <summary>
    /// For example, null notes give just the line, and "A" gives "A\n" followed by the line.
    /// </summary>
    private static string Join(string? notes, string line) => string.IsNullOrWhiteSpace(notes) ? line : notes + "\n" + line;
}

/// <summary>
/// The invoice definition's data source. Aggregates the read models it needs;
/// writes nothing.
/// </summary>
internal sealed class KsefInvoicePrintProvider(
    KsefInvoicePrint invoice,
    KsefDbContext db,
    ISalesDocumentReader documents,
    IStringLocalizer localizer) : IPrintDataProvider
{
    public Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken)
        => invoice.GetAsync(id, context, localizer, cancellationToken);

    /// <summary>
    /// The most recent accepted invoice.
    /// </summary>
    public async Task<Guid?> FindLatestAsync(CancellationToken cancellationToken)
        => await db.Submissions.AsNoTracking()
            .Where(s => s.Status == KsefSubmissionStatus.Accepted)
            .OrderByDescending(s => s.AcceptedAt)
            .Select(s => (Guid?)s.DocumentId)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// The result is null when the document is not found or has no customer.
    /// </summary>
    public async Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken)
        => (await documents.GetAsync(id, cancellationToken))?.CustomerId;
}

/// <summary>
/// Blocks of the module's own invoice definition.
/// </summary>
internal sealed class KsefInvoicePrintRule(KsefInvoicePrint invoice) : IPrintRule
{
    /// <summary>
    /// Other definitions are never blocked by this rule.
    /// </summary>
    public async Task<PrintBlock?> BlockAsync(string definition, Guid recordId,
        CancellationToken cancellationToken)
        => definition == "ksef.invoice" ? await invoice.BlockAsync(recordId, cancellationToken) : null;
}
