/*
 * Carries a cash Amount, with In defaulting to true when omitted.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed class FiscalCashRequest
{
    public bool In { get; set; } = true;
    public decimal Amount { get; set; }
}
