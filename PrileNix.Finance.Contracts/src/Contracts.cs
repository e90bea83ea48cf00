using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

public static class PaymentDateSettings
{
    public const string Receivables = "payment.receivable_date";
    public const string Payables = "payment.payable_date";
    /// <summary>
    /// These three are the values for the two keys above. They match SettleDateMode except Chosen,
    /// which settings never offer.
    /// </summary>
    public const string IssueDate = "issue";
    public const string DueDate = "due";
    public const string Today = "today";
}

public static class RegisterRules
{
    public const int MaxCodeLength = 10;
    /// <summary>
    /// The pattern allows only Latin letters, digits and hyphens, with at least one character;
    /// length is capped separately by MaxCodeLength, so "CASH-01" passes and "CASH 01" fails.
    /// </summary>
    public const string CodePattern = "^[A-Za-z0-9-]+$";
}

public enum SettlementSource
{
    SalesDocument = 0,
    Manual = 1,
    Deposit = 2,
    OrderPayment = 3,
    CostDocument = 4,
    AccountingNote = 5
}

/// <summary>Налоговый вычет по НДС: полный / пополам / без вычета.</summary>
public enum VatDeduction
{
    Full = 0,
    Half = 1,
    None = 2
}

public enum RegisterType
{
    Cash = 0,
    Bank = 1
}

public interface IOrderPayments
{
    Task<Guid> RegisterAsync(Guid orderId, ReceiveOrderPaymentRequest request, CancellationToken cancellationToken = default);
}

public interface ISettlementImport
{
    /// <summary>
    /// The result may be null, unlike CreateOpenAsync, which always returns an id.
    /// </summary>
    Task<Guid?> CreateAsync(ImportedSettlement settlement, CancellationToken cancellationToken = default);

    Task<Guid> CreateOpenAsync(ImportedOpenSettlement settlement, CancellationToken cancellationToken = default);
}

public enum SettlementKind
{
    Receivable = 0,
    Payable = 1
}

public enum SettlementStatus
{
    Open = 0,
    PartiallySettled = 1,
    Settled = 2
}

/// <summary>
/// На какую дату ставится движение ДС. Режим <see cref="Chosen"/>
/// (пользователь вводит произвольную дату) — в настройках процесса
/// не выбирается, существует только для точечного использования.
/// </summary>
public enum SettleDateMode
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed when members are added or reordered.
    /// </summary>
    Today = 0,
    DueDate = 1,
    IssueDate = 2,
    Chosen = 3
}

/// <summary>
/// Входящий счёт, оплата которого станет расчётом в Финансах. Закрывается
/// через <see cref="MarkTakenAsync"/> после создания документа затрат.
/// </summary>
public interface IIncomingInvoiceSource
{
    string Source { get; }

    Task<IncomingInvoiceDto> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <param name="costDocumentNumber">
    /// Читаемый номер созданного акта/накладной ("АОУ-9000012634"). Необязателен.
    /// </param>
    Task MarkTakenAsync(Guid id, Guid costDocumentId, string? costDocumentNumber, CancellationToken cancellationToken = default);
}
