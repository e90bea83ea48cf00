/*
 * Keeps one KSeF submission per sales document and reports its state, falling back to the sales
 * document itself for archived or excluded sales. EnqueueAsync is the single place a submission is
 * created. SendNowAsync and EnqueueNewAsync both go through it, so a document is never queued
 * twice. XmlAsync combines the sales document with company, catalogue, reference data, saved
 * "ksef" settings and the KSeF numbers of related invoices to build the FA XML, and anonymises it
 * when the environment asks. SellerNipAsync and Map supply the seller NIP and the DTO shape used
 * throughout.
 */
using System.Collections.Frozen;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Domain;
using PrileNix.Contracts.Branding;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Catalog.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Queues sales documents for KSeF, builds their FA XML and records the answers.
/// </summary>
public sealed partial class KsefSendService(KsefDbContext db, IUnitOfWork unitOfWork, ISalesDocumentReader documents, IKsefGateway gateway,
    ICompanyProfile company, IProductCatalog products, IReferenceData referenceData, IPluginSettings settings,
    KsefNotifications notify, KsefCustomerMail customerMail, IOptions<KsefOptions> options, KsefEnvironment environment,
    ILogger<KsefSendService> logger, TimeProvider clock, BrandInfo? brand = null)
{
    /// <summary>Document types that go to KSeF.</summary>
    public static readonly IReadOnlyCollection<SalesDocumentType> Sent =
    [
        SalesDocumentType.AdvanceInvoice, SalesDocumentType.Invoice,
        SalesDocumentType.Correction, SalesDocumentType.AdvanceCorrection
    ];

    /// <summary>
    /// Returns the stored submission when there is one; otherwise builds a read-only view from the
    /// sales document, or returns null when the document has no KSeF state.
    /// </summary>
    public async Task<KsefSubmissionDto?> ForDocumentAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var submission = await db.Submissions.AsNoTracking().Where(s => s.DocumentId == documentId)
            .Select(s => Map(s)).SingleOrDefaultAsync(cancellationToken);
        if (submission is not null) return submission;

        var document = await documents.GetAsync(documentId, cancellationToken);
        // The archived case is tested first, so a document that is both archived and outside KSeF
        // reports Archive. Both synthetic results carry Guid.Empty as the id, since no submission
        // row exists.
        return document switch
        {
            { ArchiveSource: not null } archived => new(Guid.Empty, archived.Id, archived.Number, KsefSubmissionStatus.Archive,
                archived.KsefNumber, AcceptedOn(archived.KsefDate, archived.IssuedAt), null, 0, archived.IssuedAt, null),
            { OutsideKsef: true } outside => new(Guid.Empty, outside.Id, outside.Number, KsefSubmissionStatus.Excluded, null,
                null, null, 0, outside.IssuedAt, null),
            _ => null
        };
    }

    /// <summary>
    /// Warns when the day an invoice reaches KSeF moves its currency rate day away
    /// from the one at issue; once it is accepted, the acceptance day counts.
    /// </summary>
    public async Task<KsefRateWarningDto?> RateWarningAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = await documents.GetAsync(documentId, cancellationToken);
        // Only foreign-currency invoices that the system itself sends can drift; archived,
        // imported, excluded and other document types never get a warning.
        if (document?.Currency is null || document.Type != SalesDocumentType.Invoice || document.OutsideKsef || document.ArchiveSource is not null || document.ImportSource is not null)
            return null;

        var submission = await db.Submissions.AsNoTracking().SingleOrDefaultAsync(s => s.DocumentId == documentId, cancellationToken);
        // Submissions that are frozen, excluded, archived or cancelled will not be (re)sent, so
        // their rate day cannot move any more.
        if (submission is not null && (submission.IsFrozen || submission.Status is KsefSubmissionStatus.Excluded or KsefSubmissionStatus.Archive or KsefSubmissionStatus.Cancelled))
            return null;

        var issued = DateOnly.FromDateTime(document.IssuedAt.ToLocalTime().DateTime);
        var accepted = submission?.Status == KsefSubmissionStatus.Accepted && submission.AcceptedAt is not null;
        // After acceptance the acceptance day is the reference; before it, today stands in as the
        // earliest possible arrival day.
        var today = accepted ? DateOnly.FromDateTime(submission!.AcceptedAt!.Value.ToLocalTime().DateTime) : DateOnly.FromDateTime(clock.GetLocalNow().DateTime);
        // Reaching KSeF on or before the next working day after issue raises no warning.
        if (today <= PublicHolidays.NextWorkingDay(issued)) return null;

        var rates = await referenceData.VatRatesByCodeAsync(cancellationToken);
        // A single intra-community 0% line is enough to switch the VAT day rule for the whole
        // document.
        var intraCommunity = document.Lines.Any(l => rates.GetValueOrDefault(l.VatCode)?.Kind == VatRateKind.IntraCommunity0);
        DateOnly Stamped(DateOnly day) => SaleDates.RateDay(day, SaleDates.VatDay(day, document.SoldOn ?? issued, intraCommunity));

        var deadline = Stamped(today);
        // A warning is returned only when the rate day derived from the reference day differs from
        // the one derived from the issue day.
        return deadline == Stamped(issued) ? null : new(issued, today, deadline, accepted);
    }

    /// <summary>
    /// When the KSeF day equals the local issue day, the exact issue time is kept. Otherwise noon
    /// UTC on that day is used, which still falls on the same local calendar day for offsets up to
    /// eleven hours either way.
    /// </summary>
    private static DateTimeOffset? AcceptedOn(DateOnly? day, DateTimeOffset issuedAt) => day is { } value
        ? DateOnly.FromDateTime(issuedAt.ToLocalTime().DateTime) == value
            ? issuedAt
            : new DateTimeOffset(value.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero)
        : null;

    /// <summary>A sale is queued once.</summary>
    public async Task<Guid> EnqueueAsync(Guid documentId, CancellationToken cancellationToken)
    {
        return await unitOfWork.ExecuteAsync(async ct =>
        {
            // The check and the insert run inside one unit of work, so an existing submission's id
            // is returned instead of creating a second one.
            var existing = await db.Submissions.SingleOrDefaultAsync(s => s.DocumentId == documentId, ct);
            if (existing is not null) return existing.Id;
            var document = await documents.GetAsync(documentId, ct) ?? throw new NotFoundException("SalesDocument", documentId);
            // Only the four types in Sent are accepted; other document types and documents marked
            // outside KSeF are rejected with a domain error naming the document number.
            if (!Sent.Contains(document.Type)) throw new DomainException("ksef_not_invoice", document.Number);
            if (document.OutsideKsef) throw new DomainException("ksef_document_outside", document.Number);

            // The issue date is stored as a local calendar date, the same conversion
            // RateWarningAsync uses for the issue day.
            var issueDate = DateOnly.FromDateTime(document.IssuedAt.ToLocalTime().DateTime);
            var submission = new KsefSubmission(document.Id, document.Number, document.Type, issueDate, clock.GetUtcNow());
            db.Submissions.Add(submission);
            return submission.Id;
        }, cancellationToken);
    }

    /// <summary>Queue and send straight away.</summary>
    public async Task<KsefSubmissionDto> SendNowAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // Enqueueing first makes the call idempotent: a document that is already queued reuses its
        // submission.
        var id = await EnqueueAsync(documentId, cancellationToken);
        // A manual attempt may bring a connectivity failure back sooner than the schedule.
        await unitOfWork.ExecuteAsync(async ct =>
        {
            var s = await db.Submissions.SingleAsync(s => s.Id == id, ct);
            // Accepted submissions are left untouched, so a repeated manual send cannot reset a
            // finished one.
            if (s.Status != KsefSubmissionStatus.Accepted) s.Retry(clock.GetUtcNow());
        }, cancellationToken);
        await SendDueAsync(10, id, cancellationToken);
        // Reloads the row without tracking after sending so the returned DTO shows the outcome of
        // this attempt.
        return await db.Submissions.AsNoTracking().Where(s => s.Id == id).Select(s => Map(s))
            .SingleAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike SendNowAsync, this resets any submission, whatever its status, and throws when the id
    /// is unknown.
    /// </summary>
    public Task RetryAsync(Guid submissionId, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var s = await db.Submissions.SingleOrDefaultAsync(s => s.Id == submissionId, ct) ?? throw new NotFoundException("KsefSubmission", submissionId);

            s.Retry(clock.GetUtcNow());
        }, cancellationToken);

    /// <summary>Sweeps a date window for new sales.</summary>
    public async Task<int> EnqueueNewAsync(CancellationToken cancellationToken)
    {
        var saved = await settings.GetAsync("ksef", cancellationToken);
        // The sweep does nothing unless auto_send is on and send_from parses as an
        // invariant-culture date.
        if (!saved.Flag("auto_send", false) || !DateOnly.TryParse(saved.Text("send_from"), CultureInfo.InvariantCulture, out var from))
            return 0;

        // The sweep window starts at midnight UTC on the send_from day.
        var issued = await documents.ListAsync(new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), Sent, cancellationToken);
        // Loading every known document id once avoids a per-document query; EnqueueAsync still
        // rechecks inside its own transaction.
        var known = (await db.Submissions.AsNoTracking().Select(s => s.DocumentId).ToListAsync(cancellationToken)).ToHashSet();
        var added = 0;
        foreach (var document in issued.Where(d => !known.Contains(d.Id) && !d.OutsideKsef))
        {
            try { await EnqueueAsync(document.Id, cancellationToken); added++; }
            // One document that cannot be queued must not end the sweep for the rest.
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Drops anything the failed attempt left tracked, so it is not saved together with
                // the next document's submission.
                db.ChangeTracker.Clear();
                logger.LogWarning(ex, "KSeF: document {Number} was not queued", document.Number);
            }
        }
        return added;
    }

    /// <summary>The FA XML of a document, anonymised when the environment asks for it.</summary>
    public async Task<string> XmlAsync(Guid documentId, string sellerNip, CancellationToken cancellationToken)
    {
        var document = await documents.GetAsync(documentId, cancellationToken) ?? throw new NotFoundException("SalesDocument", documentId);
        var profile = await company.GetAsync(cancellationToken);
        var lineProducts = await products.GetAsync(document.Lines.Select(l => l.ProductId).ToList(), cancellationToken);
        // Maps unit codes to their Polish names and falls back to the code itself when no Polish
        // name exists.
        var units = (await referenceData.GetUnitsAsync(cancellationToken)).ToDictionary(u => u.Code, u => u.Names.GetValueOrDefault("pl") ?? u.Code);
        var methods = await referenceData.GetPaymentMethodsAsync(cancellationToken);
        // The invoices this one refers to, with their KSeF numbers.
        var related = Related(document);
        // Fetches the KSeF number and issue date of each referenced invoice that has a submission;
        // referenced invoices without one are absent from the dictionary passed to the builder.
        var pastKsef = await db.Submissions.AsNoTracking()
            .Where(s => related.Contains(s.DocumentNumber))
            .Select(s => new { s.DocumentNumber, s.KsefNumber, s.IssueDate }).ToListAsync(cancellationToken);
        var saved = await settings.GetAsync("ksef", cancellationToken);
        var context = new FaContext(profile, sellerNip, lineProducts.ToDictionary(p => p.Key, p => units.GetValueOrDefault(p.Value.UnitCode, p.Value.UnitCode)),
            methods.FirstOrDefault(m => m.Code == document.PaymentMethod)?.Kind,
            profile.BankAccountIn(document.Currency?.Code)?.Number,
            pastKsef.ToDictionary(k => k.DocumentNumber, k => (k.KsefNumber, k.IssueDate)), clock.GetUtcNow(),
            await referenceData.VatRatesByCodeAsync(cancellationToken))
        {
            // The saved flags default to including customer order numbers and line descriptions
            // and excluding document notes.
            SystemName = (brand ?? BrandInfo.PrileNix).Name,
            CustomerOrderNumber = saved.Flag("customer_order_number", true),
            LineDescriptions = saved.Flag("line_descriptions", true),
            DocumentNotes = saved.Flag("document_notes", false),
            PaymentMethodName = methods.FirstOrDefault(m => m.Code == document.PaymentMethod) is { } method
                ? method.Names.GetValueOrDefault("pl") ?? method.Code
                : document.PaymentMethod,
            PaymentMethods = methods.ToDictionary(m => m.Code, m => (m.Kind, m.Names.GetValueOrDefault("pl") ?? m.Code))
        };
        var xml = FaXmlBuilder.Build(document, context);
        // Anonymisation depends on the current environment, not on the caller, so the same
        // document can yield different XML per environment.
        return (await environment.GetAsync(cancellationToken)).Anonymized ? KsefAnonymizer.Apply(xml, sellerNip) : xml;
    }

    /// <summary>Numbers of the invoices a document refers to; a correction of a document outside KSeF refers to none.</summary>
    private static List<string> Related(SalesDocumentDetailDto document)
    {
        var related = new List<string>();
        // An advance document contributes the invoice it corrects and every advance listed in its
        // settlement.
        if (document.Advance?.CorrectedNumber is { } fromInvoice) related.Add(fromInvoice);
        related.AddRange(document.Advance?.Settlement?.Advances.Select(a => a.Number) ?? []);
        // A corrected invoice counts only when it was issued inside KSeF, since only then does it
        // have a KSeF number to cite.
        if (document.Correction is { CorrectedOutside: false, CorrectedNumber: { } corrected }) related.Add(corrected);
        return related;
    }

    /// <summary>Related invoices that are still waiting for KSeF.</summary>
    private async Task<IReadOnlyList<string>> WaitingForAsync(Guid documentId, CancellationToken cancellationToken)
    {
        var document = await documents.GetAsync(documentId, cancellationToken) ?? throw new NotFoundException("SalesDocument", documentId);
        var related = Related(document);
        // Skips the database query when the document refers to nothing.
        if (related.Count == 0) return [];
        // Pending, Rejected and Sending count as still waiting; the numbers come back sorted so
        // any message listing them is stable.
        return await db.Submissions.AsNoTracking().Where(s => related.Contains(s.DocumentNumber)
            && (s.Status == KsefSubmissionStatus.Pending || s.Status == KsefSubmissionStatus.Rejected || s.Status == KsefSubmissionStatus.Sending))
            .OrderBy(s => s.DocumentNumber).Select(s => s.DocumentNumber).ToListAsync(cancellationToken);
    }

    public async Task<string> SellerNipAsync(CancellationToken cancellationToken)
    {
        // The configured NIP wins over the company's tax id.
        var configured = options.Value.Nip ?? (await company.GetAsync(cancellationToken)).TaxId;
        var nip = FaXmlBuilder.Digits(configured);
        // The configured or company value must reduce to exactly ten digits; anything else stops
        // with ksef_nip_missing.
        if (nip.Length != 10) throw new DomainException("ksef_nip_missing");
        var endpoint = await environment.GetAsync(cancellationToken);
        // In an anonymised environment, the environment's test NIP is preferred, and otherwise the
        // real NIP is anonymised.
        return endpoint.Anonymized ? endpoint.TestNip ?? KsefAnonymizer.SellerNip(nip) : nip;
    }

    /// <summary>
    /// Used inside EF queries as the final projection, where EF Core runs it on the client after
    /// loading the columns.
    /// </summary>
    public static KsefSubmissionDto Map(KsefSubmission s) =>
        new(s.Id, s.DocumentId, s.DocumentNumber, s.Status, s.KsefNumber, s.AcceptedAt, s.Message, s.Attempts, s.CreatedAt, s.VerificationUrl);
}
