namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// What the user is allowed to do with the customer registry and product list.
/// <see cref="All"/> allows both.
/// </summary>
public sealed record KsefSaleRights(bool Customers, bool Products)
{
    /// <summary>
    /// Record equality is by value, so new(true, true) equals this shared instance.
    /// </summary>
    public static readonly KsefSaleRights All = new(true, true);
}
