namespace PrileNix.Finance.Server.Domain;

/// <summary>The answer of a bank-account whitelist check, kept on the operation.</summary>
public sealed record BankAccountVerification(bool OnWhiteList, string RequestId, DateTimeOffset CheckedAt);

/// <summary>Checks a counterparty's bank account against the whitelist as of a day; null when it gives no answer.</summary>
public interface IBankAccountVerifier
{
    Task<BankAccountVerification?> VerifyAsync(string taxId, string account, decimal amount, DateOnly date,
        CancellationToken cancellationToken);
}
