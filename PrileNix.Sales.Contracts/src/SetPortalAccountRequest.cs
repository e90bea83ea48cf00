namespace PrileNix.Sales.Contracts;

/// <summary>Enable or disable the customer's portal account.</summary>
public sealed class SetPortalAccountRequest
{
    /// <summary>
    /// An omitted IsActive stays false, which disables the account.
    /// </summary>
    public bool IsActive { get; set; }
}
