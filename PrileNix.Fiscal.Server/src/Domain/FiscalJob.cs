using PrileNix.Domain;
using PrileNix.Fiscal.Contracts;

namespace PrileNix.Fiscal.Server.Domain;

/// <summary>A fiscal receipt awaiting (or having finished) printing. Printing stays
/// async and retryable.</summary>
public sealed class FiscalJob : Entity
{
    public const int MaxError = 500;

    private FiscalJob()
    {
    }

    /// <summary>
    /// Every job starts Pending with zero attempts and no fiscal number.
    /// </summary>
    public FiscalJob(Guid printerId, FiscalJobKind kind, Guid? documentId, string? documentNumber,
        decimal? amount, string? createdBy, DateTimeOffset now)
    {
        PrinterId = printerId;
        Kind = kind;
        DocumentId = documentId;
        DocumentNumber = documentNumber;
        Amount = amount;
        CreatedBy = createdBy;
        CreatedAt = now;
        Status = FiscalJobStatus.Pending;
    }

    public Guid PrinterId { get; private set; }
    public FiscalJobKind Kind { get; private set; }
    public FiscalJobStatus Status { get; private set; }

    /// <summary>The sales document or finance operation whose number prints on the slip.</summary>
    public Guid? DocumentId { get; private set; }
    public string? DocumentNumber { get; private set; }

    /// <summary>The cash amount — for the drawer and OPERATION jobs.</summary>
    public decimal? Amount { get; private set; }

    /// <summary>The fiscal document number the printer assigns when the slip prints.</summary>
    public string? FiscalNumber { get; private set; }

    /// <summary>The printer's unique number off the receipt.</summary>
    public string? PrinterUniqueNumber { get; private set; }

    /// <summary>The fiscal counter before the slip.</summary>
    public long? CounterBefore { get; private set; }

    /// <summary>How many print runs this job took.</summary>
    public int Attempts { get; private set; }

    public string? LastError { get; private set; }
    public string? CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? PrintedAt { get; private set; }

    /// <summary>Advance jobs print standalone, outside any document — the order,
    /// the payment and its line summary travel with the job.</summary>
    public Guid? OrderId { get; private set; }
    public string? PaymentMethod { get; private set; }

    /// <summary>The advance slip's lines as a JSON document.</summary>
    public string? Lines { get; private set; }

    /// <summary>
    /// An advance job keeps the payment id as DocumentId and the order number as DocumentNumber.
    /// TieAdvanceInvoiceToReceipt looks the job up by that payment id.
    /// </summary>
    public static FiscalJob Advance(Guid printerId, Guid paymentId, Guid orderId, string orderNumber,
        decimal amount, string? paymentMethod, string? createdBy, DateTimeOffset now) => new(printerId,
        FiscalJobKind.AdvanceReceipt, paymentId, orderNumber, amount, createdBy, now)
    {
        OrderId = orderId,
        PaymentMethod = paymentMethod,
    };

    public void KeepLines(string? json) => Lines = json;

    /// <summary>Starts an attempt — a pending job or a failed one.</summary>
    public bool Start()
    {
        // Only Pending or Failed jobs start. A job that is sending or printed returns false and
        // stays unchanged, and Attempts counts only real starts.
        if (Status is not (FiscalJobStatus.Pending or FiscalJobStatus.Failed)) return false;
        Status = FiscalJobStatus.Printing;
        Attempts++;
        return true;
    }

    /// <summary>A printed daily report returns to the queue for another run.</summary>
    public void Again()
    {
        // Only a printed daily report goes back to Pending. Any other kind or state is left alone,
        // so a printed receipt is never requeued here.
        if (Kind is FiscalJobKind.DailyReport && Status is FiscalJobStatus.Printed)
            Status = FiscalJobStatus.Pending;
    }

    /// <summary>Notes the printer's fiscal counter before the slip.</summary>
    public void Sending(long counter) => CounterBefore = counter;

    /// <summary>Re-aims the job at another printer.</summary>
    public void MoveTo(Guid printerId)
    {
        // A job that is sending or printed cannot be moved.
        if (Status is not (FiscalJobStatus.Pending or FiscalJobStatus.Failed))
            throw new DomainException("fiscal_job_not_movable");
        if (printerId == PrinterId) return;
        PrinterId = printerId;
        // The counter was read from the previous device, so it no longer applies.
        CounterBefore = null;
    }

    public void Printed(string fiscalNumber, DateTimeOffset now, string? printerUniqueNumber = null)
    {
        Status = FiscalJobStatus.Printed;
        FiscalNumber = fiscalNumber;
        PrinterUniqueNumber = printerUniqueNumber;
        PrintedAt = now;
        // A successful print clears the last error but keeps the attempt count.
        LastError = null;
    }

    public void Failed(string error)
    {
        Status = FiscalJobStatus.Failed;
        // Long errors are cut to MaxError characters: a 620-character message stores its first
        // 500.
        LastError = error.Length <= MaxError ? error : error[..MaxError];
    }

    /// <summary>
    /// Marking an interrupted job Failed lets Start pick it up again.
    /// </summary>
    public void Abandoned() => Failed("interrupted");
}
