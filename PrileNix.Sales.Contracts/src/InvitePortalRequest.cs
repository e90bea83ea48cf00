namespace PrileNix.Sales.Contracts;

/// <summary>A portal invite by email; `Language` is the invitee's language code for the invite email.</summary>
public sealed class InvitePortalRequest
{
    /// <summary>
    /// An omitted email stays an empty string and fails NotEmpty.
    /// </summary>
    public string Email { get; set; } = "";
    public string? Language { get; set; }
}
