namespace PrileNix.Sales.Contracts;

/// <summary>A customer's portal account row: login email, state, two-factor method, whether setup is still required, lock expiry and a short phone number hint.</summary>
public sealed record PortalAccountDto(
    Guid Id,
    string Email,
    bool IsActive,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastLoginAt)
{
    /// <summary>
    /// These sit outside the positional constructor and keep their defaults when the initializer
    /// leaves them out, such as SetupRequired false.
    /// </summary>
    public PortalTwoFactor TwoFactor { get; init; }
    public bool SetupRequired { get; init; }
    public DateTimeOffset? LockedUntil { get; init; }
    public string? PhoneHint { get; init; }
}
