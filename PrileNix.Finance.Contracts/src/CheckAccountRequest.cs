/*
 * Mutable request holding an account, customer, amount and optional date.
 */
namespace PrileNix.Finance.Contracts;

public sealed class CheckAccountRequest
{
    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string Account { get; set; } = "";
    public Guid CustomerId { get; set; }
    public decimal Amount { get; set; }
    public DateOnly? Date { get; set; }
}
