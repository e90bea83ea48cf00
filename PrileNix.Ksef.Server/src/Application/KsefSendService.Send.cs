using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

namespace PrileNix.Ksef.Server.Application;

public sealed partial class KsefSendService
{
    /// <summary>
    /// Sends up to <paramref name="limit"/> due submissions (only <paramref name="only"/> when given) in one
    /// KSeF session per seller NIP their XML was made under, and records the answers. Returns the accepted,
    /// rejected and failed counts, and a reason when nothing was sent: "not configured", or the availability
    /// that pauses sending.
    /// </summary>
    public async Task<(int Accepted, int Rejected, int Failed, string? Paused)> SendDueAsync(
        int limit, Guid? only, CancellationToken cancellationToken, IOperationProgress? progress = null)
    {
        if (!await gateway.IsConfiguredAsync(cancellationToken)) return (0, 0, 0, "not configured");

        var endpoint = await environment.GetAsync(cancellationToken);
        if (endpoint.PauseOnLighthouse)
        {
            var state = await db.States.AsNoTracking().SingleOrDefaultAsync(s => s.Id == KsefState.SingleId, cancellationToken);
            var availability = endpoint.LighthouseOverride ?? state?.Availability ?? KsefAvailability.Unknown;
            if (availability is not (KsefAvailability.Available or KsefAvailability.Unknown)) return (0, 0, 0, availability.ToString());
        }

        var now = clock.GetUtcNow();
        var due = await db.Submissions
            .Where(s => only == null || s.Id == only)
            .Where(s => (s.Status == KsefSubmissionStatus.Pending || s.Status == KsefSubmissionStatus.Failed || s.Status == KsefSubmissionStatus.Sending)
                && s.NextAttemptAt != null && s.NextAttemptAt <= now)
            .OrderBy(s => s.NextAttemptAt).ThenBy(s => s.CreatedAt)
            .Take(limit).ToListAsync(cancellationToken);
        if (due.Count == 0) return (0, 0, 0, null);

        progress?.Step("Ksef.Operation.Sending");
        var sellerNip = await SellerNipAsync(cancellationToken);
        var outgoing = new List<KsefOutgoing>();
        foreach (var submission in due)
        {
            // An invoice that refers to ones still on their way waits for them.
            var waiting = await WaitingForAsync(submission.DocumentId, cancellationToken);
            if (waiting.Count > 0) continue;
            // A frozen (printed offline) document goes exactly as printed; anything else is built now.
            if (!submission.IsFrozen)
            {
                var xml = await XmlAsync(submission.DocumentId, sellerNip, cancellationToken);
                submission.Prepare(xml, FaXmlBuilder.Hash(xml), sellerNip);
            }
            // Until KSeF answers it is due again only after a while, should this run be cut short.
            submission.Sending(now.AddMinutes(15));
            outgoing.Add(new KsefOutgoing(submission.Id, submission.Xml!, submission.IsFrozen));
        }
        await unitOfWork.ExecuteAsync(_ => Task.CompletedTask, cancellationToken);
        if (outgoing.Count == 0) return (0, 0, 0, null);

        // A frozen XML keeps the NIP it was made under, though the company or test NIP changed since.
        var outcomes = new List<KsefSendOutcome>();
        foreach (var batch in outgoing.GroupBy(o => due.Single(s => s.Id == o.Id).SellerNip ?? sellerNip))
            outcomes.AddRange(await gateway.SendAsync(batch.Key, batch.ToList(), cancellationToken));
        int accepted = 0, rejected = 0, failed = 0;
        var acceptedIds = new List<(Guid DocumentId, string KsefNumber)>();
        var rejectedOnes = new List<KsefSubmission>();
        await unitOfWork.ExecuteAsync(_ =>
        {
            foreach (var outcome in outcomes)
            {
                var submission = due.Single(s => s.Id == outcome.Id);
                if (outcome is { Accepted: true, KsefNumber: { } number })
                {
                    submission.Accepted(number, outcome.SessionReference, outcome.InvoiceReference,
                        FaXmlBuilder.VerificationUrl(endpoint.QrUrl, submission.SellerNip ?? sellerNip, submission.IssueDate, submission.XmlHash!),
                        outcome.AcceptedAt ?? clock.GetUtcNow());
                    acceptedIds.Add((submission.DocumentId, number));
                    accepted++;
                }
                else if (outcome.Rejected)
                {
                    submission.Rejected(outcome.Message, outcome.SessionReference, outcome.InvoiceReference);
                    rejectedOnes.Add(submission);
                    rejected++;
                }
                else
                {
                    // The wait grows with each attempt: 5, 10, 20 … minutes, at most a day.
                    var delay = TimeSpan.FromMinutes(Math.Min(5 * Math.Pow(2, Math.Max(0, submission.Attempts - 1)), 24 * 60));
                    submission.Failed(outcome.Message, outcome.SessionReference, outcome.InvoiceReference, clock.GetUtcNow().Add(delay));
                    failed++;
                }
                progress?.Count(accepted + rejected + failed, outcomes.Count);
            }
            return Task.CompletedTask;
        }, cancellationToken);

        foreach (var submission in rejectedOnes)
            await notify.RejectedAsync(submission, cancellationToken);
        if (acceptedIds.Count > 0 && await customerMail.EnabledAsync(cancellationToken))
            foreach (var (documentId, number) in acceptedIds)
                await customerMail.AcceptedAsync(documentId, number, cancellationToken);
        return (accepted, rejected, failed, null);
    }
}
