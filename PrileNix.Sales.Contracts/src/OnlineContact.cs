using PrileNix.Contracts;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Affiliate terminal client login. Existing users are linked
/// by email; new users are created.
/// </summary>
public sealed record OnlineContact(
    string Name,
    string Email,
    string Phone);
