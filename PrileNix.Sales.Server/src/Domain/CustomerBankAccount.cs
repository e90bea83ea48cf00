/*
 * Bank account owned by Customer, holding the stored number, description, default flag and the
 * result of a white-list check. Customer creates and changes it through internal members, and
 * NormalizeNumber is the format rule Customer also uses for its duplicate checks.
 */
using PrileNix.Domain;

namespace PrileNix.Sales.Server.Domain;

/// <summary>Bank account on a customer; can be marked as checked against the VAT white list.</summary>
public sealed class CustomerBankAccount : Entity
{
    private CustomerBankAccount()
    {
    }

    /// <summary>
    /// FromRegistry is set only here. Update stores the number exactly as passed, so callers hand
    /// in a value already passed through NormalizeNumber.
    /// </summary>
    internal CustomerBankAccount(Guid customerId, string number, string? description, bool fromRegistry)
    {
        CustomerId = customerId;
        FromRegistry = fromRegistry;
        Update(number, description);
    }

    public Guid CustomerId { get; private set; }
    public string Number { get; private set; } = "";
    public string? Description { get; private set; }
    public bool IsDefault { get; private set; }
    public bool FromRegistry { get; private set; }
    public bool? OnWhiteList { get; private set; }
    public DateTimeOffset? CheckedAt { get; private set; }
    public string? CheckRequestId { get; private set; }

    internal void Update(string number, string? description)
    {
        Number = number;
        Description = Customer.Normalize(description);
    }

    internal void SetDefault(bool isDefault) => IsDefault = isDefault;

    /// <summary>
    /// Each call overwrites all three check fields, including with null values.
    /// </summary>
    internal void MarkChecked(bool onWhiteList, DateTimeOffset? checkedAt, string? requestId)
    {
        OnWhiteList = onWhiteList;
        CheckedAt = checkedAt;
        CheckRequestId = requestId;
    }

    // Uppercases and strips non-alphanumeric; a 28-character number starting with "PL" loses that prefix.
    public static string NormalizeNumber(string number)
    {
        var value = new string((number ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (value.StartsWith("PL", StringComparison.Ordinal) && value.Length == 28) value = value[2..];
        // The value must be 10 to 34 characters long. A 26-character value must be all digits; any
        // other length skips its first two characters and requires digits after them, so a
        // 24-character value with a two-letter prefix passes.
        if (value.Length is < 10 or > 34 || value.Skip(value.Length == 26 ? 0 : 2).Any(c => !char.IsAsciiDigit(c)))
            throw new DomainException("bank_account_invalid", number ?? "");
        return value;
    }
}
