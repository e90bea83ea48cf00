using System.Text.RegularExpressions;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Domain;

public sealed class Register : AggregateRoot
{
    private Register() { }

    public Register(string code, string name, RegisterType type)
    {
        // The code is trimmed and upper-cased before it is checked, so " ab-1 " is stored as
        // "AB-1". It must have 1 to 10 letters, digits or hyphens, and null counts as empty and
        // fails.
        code = code?.Trim().ToUpperInvariant() ?? "";
        if (code.Length is 0 or > 10 || !Regex.IsMatch(code, "^[A-Za-z0-9-]+$"))
            throw new DomainException("register_code_invalid");
        Code = code;
        Name = Guard.NotEmpty(name, nameof(Name)).Trim();
        Type = type;
        IsActive = true;
    }

    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";
    public RegisterType Type { get; private set; }
    public Guid? PointOfSaleId { get; private set; }
    public string? BankAccountNumber { get; private set; }
    public bool IsActive { get; private set; }
    public int Order { get; private set; }

    /// <summary>
    /// Only bank registers may go below zero, and CashReport checks against this flag.
    /// </summary>
    public bool AllowsNegativeBalance => Type == RegisterType.Bank;

    public void Update(string name, Guid? pointOfSaleId, string? bankAccountNumber, bool isActive, int order)
    {
        Name = Guard.NotEmpty(name, nameof(Name)).Trim();
        // A point of sale is kept only for cash registers and an account number only for bank
        // registers. Other values are stored as null.
        PointOfSaleId = Type == RegisterType.Cash ? pointOfSaleId : null;
        BankAccountNumber = Type == RegisterType.Bank && !string.IsNullOrWhiteSpace(bankAccountNumber)
            ? bankAccountNumber.Trim()
            : null;
        IsActive = isActive;
        Order = order;
    }
}
