namespace PrileNix.Sales.Contracts;

/// <summary>The customer-portal invite; `Language` is the invitee's language code for the invite email.</summary>
public sealed class InviteCustomerRequest
{
    /// <summary>
    /// An omitted Email or Name stays empty and fails NotEmpty.
    /// </summary>
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Language { get; set; }
}
