namespace PrileNix.Contracts.Server;

/// <summary>Issues the signed token of a customer's portal session.</summary>
public interface ICustomerTokenIssuer
{
    /// <summary><paramref name="stamp"/> is the account's security stamp; a new stamp signs the token out.</summary>
    CustomerToken Issue(Guid accountId, Guid customerId, string email, string? stamp = null);
}

/// <summary>Checks on every request that a customer's session still stands (account active, stamp unchanged).</summary>
public interface ICustomerSessionValidator
{
    Task<bool> IsValidAsync(Guid accountId, string? stamp, CancellationToken cancellationToken);
}

/// <summary>A customer's phone number for text notifications.</summary>
public interface INotificationCustomerPhones
{
    /// <summary>The customer's mobile number, or null when it has none.</summary>
    Task<string?> PhoneAsync(Guid customerId, CancellationToken cancellationToken);
}
