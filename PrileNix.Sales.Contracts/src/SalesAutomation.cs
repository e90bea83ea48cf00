using System.Globalization;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Automation protocol for the sales module. Publishers and
/// consumers reference these constants, never string literals.
/// </summary>
public static class SalesAutomation
{
    // --- events ---

    public const string OrderConfirmed = "sales.order.confirmed";

    public const string ReservationExpired = "sales.order.reservation-expired";

    public const string DocumentIssued = "sales.document.issued";

    // --- subject kinds (only what Sales itself publishes) ---
    public const string CustomerKind = "customer";
    /// <summary>
    /// Same string as SalesPermissions.OrderHistory, and the prefix OrderThread puts before the
    /// colon.
    /// </summary>
    public const string OrderKind = "sales.order";
    public const string DocumentKind = "sales.document";

    /// <summary>The thread of an order.</summary>
    public static string OrderThread(Guid orderId) => "sales.order:" + orderId.ToString("N");

    /// <summary>
    /// Invariant culture keeps a dot separator and no grouping whatever the server locale: 1234.5
    /// becomes "1234.50", -3 becomes "-3.00".
    /// </summary>
    public static string Amount(decimal value)
        => value.ToString("0.00", CultureInfo.InvariantCulture);
}
