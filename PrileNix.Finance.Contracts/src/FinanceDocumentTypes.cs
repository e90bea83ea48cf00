/*
 * Holds the string codes for finance document types and picks the cash or bank code for a given
 * register type and money direction.
 */
namespace PrileNix.Finance.Contracts;

/// <summary>
/// Typy dokumentów finansowych.
/// </summary>
public static class FinanceDocumentTypes
{
    public const string ManualSettlement = "finance.settlement";
    public const string CashIn = "finance.cash_in";
    public const string CashOut = "finance.cash_out";
    public const string BankIn = "finance.bank_in";
    public const string BankOut = "finance.bank_out";

    /// <summary>
    /// Cash registers get the cash codes and every other register type gets the bank codes; any
    /// direction but Income counts as outgoing, so (Cash, Income) yields CashIn. ManualSettlement
    /// is never returned.
    /// </summary>
    public static string For(RegisterType type, CashDirection direction) => (type, direction) switch
    {
        (RegisterType.Cash, CashDirection.Income) => CashIn,
        (RegisterType.Cash, _) => CashOut,
        (_, CashDirection.Income) => BankIn,
        _ => BankOut
    };
}
