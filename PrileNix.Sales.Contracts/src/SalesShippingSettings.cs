namespace PrileNix.Sales.Contracts;

/// <summary>
/// Klucze ustawień globalnych wysyłki.
/// </summary>
public static class SalesShippingKeys
{
    /// <summary>Dozwolone odchylenie od zamówionej ilości, % (decimal).</summary>
    public const string Tolerance = "shipping.tolerance";

    /// <summary>Sposób traktowania nadania ponad tolerancję.</summary>
    public const string OverMode = "shipping.over";

    /// <summary>
    /// Capped at 100 so Min never drops below zero for a non-negative ordered quantity.
    /// </summary>
    public const decimal MaxTolerance = 100m;
}

/// <summary>Granice maksymalne.</summary>
public static class SalesShippingRules
{
    public const int MaxReasonCode = 16;
    public const int MaxReasonName = 100;
    public const int MaxNote = 200;

    /// <summary>Maksymalna ilość na wybranej linii przy danej tolerancji.</summary>
    public static decimal Max(decimal ordered, decimal tolerancePercent) => ordered + ordered * tolerancePercent / 100m;
    /// <summary>
    /// Example: ordered 50 at 10% gives Max 55 and Min 45.
    /// </summary>
    public static decimal Min(decimal ordered, decimal tolerancePercent) => ordered - ordered * tolerancePercent / 100m;
}
