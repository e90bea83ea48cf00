namespace PrileNix.Finance.Server.Application;

/// <summary>Who and to what extent may operate on cash registers.</summary>
public sealed record CashAccess(Guid? UserId, bool AllRegisters)
{
    /// <summary>All registers, without a user.</summary>
    public static readonly CashAccess Everything = new(null, true);
}
