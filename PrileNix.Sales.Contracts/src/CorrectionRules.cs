namespace PrileNix.Sales.Contracts;

/// <summary>
/// Korekta sprzedaży — wspólne reguły powodu i ograniczeń.
/// </summary>
public static class CorrectionRules
{
    /// <summary>Limit treści opisowej powodu korekty.</summary>
    public const int MaxReasonText = 256;

    /// <summary>Limit imienia wystawcy / wydającego fakturę.</summary>
    public const int MaxPersonName = 200;

    /// <summary>
    /// Powód, dla którego dopuszczalna jest edycja także w okresie rozliczenia
    /// oryginału.
    /// </summary>
    public static bool InOriginalPeriod(CorrectionReason reason) => reason is
        CorrectionReason.CalculationError or CorrectionReason.NegotiatedPrice or CorrectionReason.InvalidForeignOperation;
}
