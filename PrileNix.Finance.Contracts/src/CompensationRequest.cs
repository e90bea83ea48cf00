/*
 * Names one receivable and one payable to offset, with an optional amount and date.
 */
namespace PrileNix.Finance.Contracts;

public sealed class CompensationRequest
{
    public Guid ReceivableId { get; set; }
    public Guid PayableId { get; set; }
    public decimal? Amount { get; set; }
    public DateOnly? Date { get; set; }
}
