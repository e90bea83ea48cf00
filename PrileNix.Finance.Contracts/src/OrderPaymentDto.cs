using Microsoft.Extensions.Localization;
using FluentValidation;
using PrileNix.Contracts.Events;

namespace PrileNix.Finance.Contracts;

/// <summary>
/// Зарегистрированный по заказу платёж (поступление/возврат), составленный из регистра.
/// Сумма со знаком: положительная — поступление, отрицательная — возврат. <c>Remaining</c>
/// — остаток по платежу (для возвратов — остаток к возврату, «остаток к возврату за кассой»).
/// <c>TransactionId</c> — ID транзакции провайдера (mTill/Terminal), для возвратов внешний.
/// <c>AdvanceInvoiceId/Number</c> — привязанная первичная счёт-фактура (поставщика): Id для
/// перехода на страницу, Number для отображения («создал»); null — счёт-фактура не создана.
/// </summary>
public sealed record OrderPaymentDto(
    Guid Id,
    string Number,
    DateOnly Date,
    decimal Amount,
    decimal Remaining,
    string? Description,
    string? TransactionId)
{
    public Guid? AdvanceInvoiceId { get; init; }

    public string? AdvanceInvoiceNumber { get; init; }

    /// <summary>
    /// Нужно ли выставить фактуру, считая ровно дату оплаты (<c>IsAdvanceInvoiceRequired(Date)</c>);
    /// без учёта уже созданной — правило по закону, не состояние. Решения по оплате принимает
    /// модуль оплат: он единственный знает и закон, и срок (<c>Deadline</c>). Значения:
    /// — счёт-фактура есть (<c>AdvanceInvoiceId != null</c>) → false;
    /// — дата оплаты с 1 марта 2026 → true (срок <c>AdvanceInvoiceDeadline</c>);
    /// — до 1 марта 2026 → false (главный контролёр закрыл: бланк до этой даты по умолчанию не создаётся).
    /// Распределение (<c>Number</c>) авансовым не считается: счёт-фактура создаётся только
    /// из оплат с датой раньше даты распределения.
    /// </summary>
    public bool NeedsAdvanceInvoice { get; init; }

    /// <summary>
    /// Дедлайн открытой задачи; присутствует только когда <c>NeedsAdvanceInvoice</c> —
    /// закон: фактура выставляется до 15-го числа месяца, следующего за месяцем получения
    /// оплаты. Только срок счёт-фактуры: срок штатного ВАТ-инвойса выдают mTill/Terminal
    /// вместе с данными транзакции (<c>BankTransferDto.ReceiptInvoiceDate</c>) — в колонке
    /// возврата штатный инвойс показывает провайдер, у нас своих инвойсов не бывает.
    /// </summary>
    public DateOnly? AdvanceInvoiceDeadline { get; init; }

    /// <summary>
    /// false — оплату по инвойсу клиент пришлёт внешним документом: задача не открывается,
    /// «запросить документ» не предлагается. true — фактура не создана (или в законе 2026 при
    /// <c>NeedsAdvanceInvoice</c>); false — запрошена: внешний документ получен, триггер закрыт.
    /// Флаг истинен только по датам от 1 марта 2026.
    /// </summary>
    public bool InvoiceRequested { get; init; }
}

/// <summary>
/// Итоги приёма: сумма заказа, уже оплачено, к оплате и список платежей по заказу.
/// <c>Currency</c> — валюта заказа (отображение сумм).
/// </summary>
public sealed record OrderPaymentsDto(
    Guid OrderId,
    decimal OrderTotal,
    decimal Paid,
    decimal ToPay,
    IReadOnlyList<OrderPaymentDto> Payments)
{
    public string? Currency { get; init; }
}

// ReceiveOrderPaymentRequest and RefundOrderPaymentRequest stood here a second time as stale
// records; the classes the callers use are in OrderPayments.cs.
#if STALE_COPY // left out of the build: see the comment above
/// <summary>
/// Приём по заказу одним платежом (поступление), без распределения. Валюта — из расходов
/// регистра (мультивалютность — отдельным контрактом). <c>TransactionId</c> — ID транзакции
/// провайдера, который привёл к оплате (пересмены mTill, пояса и т.п.).
/// </summary>
public sealed record ReceiveOrderPaymentRequest(
    Guid RegisterId,
    decimal Amount,
    DateOnly Date,
    string? Description,
    string? TransactionId);
#endif

public sealed class ReceiveOrderPaymentRequestValidator : AbstractValidator<ReceiveOrderPaymentRequest>
{
    /// <summary>
    /// Messages are built inside lambdas, so the localized text is looked up for each failure, in
    /// the culture current at validation time, not when the validator is constructed.
    /// </summary>
    public ReceiveOrderPaymentRequestValidator(IStringLocalizer localizer)
    {
        // NotEmpty on a Guid also rejects Guid.Empty, so a default register id fails here rather
        // than at lookup.
        RuleFor(x => x.RegisterId).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]!);
        // GreaterThan(0m) rejects zero as well as negatives, so a receipt is always positive.
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage(_ => (string)localizer["Validation.Positive"]!);
        // Length rules let null through, so a missing description passes; the limit is passed to
        // the localizer so the message can show it.
        RuleFor(x => x.Description).MaximumLength(500).WithMessage(_ => (string)localizer["Validation.MaxLength", 500]!);
        // The same null-passing length rule, with a limit of 100 characters for the provider
        // transaction id.
        RuleFor(x => x.TransactionId).MaximumLength(100).WithMessage(_ => (string)localizer["Validation.MaxLength", 100]!);
    }
}

#if STALE_COPY // left out of the build: see the comment above
/// <summary>
/// Возврат по заказу поступлением с отрицательной суммой, привязанный к исходной оплате.
/// Сумма возврата <c>Amount</c> — положительная величина; проверка по остатку: в кассу — по
/// «остатку к возврату за кассой» (контроль наличности), во все остальные способы — по остатку
/// к возврату по платежу. <c>TransactionId</c> — ID транзакции провайдера, по которой без
/// перезаполнения реквизитов сразу проводится возврат (перезаполнение открывает сценарий
/// перевода, <c>System.Refund</c>).
/// </summary>
public sealed record RefundOrderPaymentRequest(
    Guid RegisterId,
    decimal Amount,
    DateOnly Date,
    string? Description,
    string? TransactionId);
#endif

/// <summary>
/// Checks only the shape of a refund request; nothing here compares the amount with what remains to
/// refund on the original payment.
/// </summary>
public sealed class RefundOrderPaymentRequestValidator : AbstractValidator<RefundOrderPaymentRequest>
{
    public RefundOrderPaymentRequestValidator(IStringLocalizer localizer)
    {
        RuleFor(x => x.RegisterId).NotEmpty().WithMessage(_ => (string)localizer["Validation.Required"]!);
        // A refund is entered as a positive amount, so zero and negatives fail here; the negative
        // sign seen in OrderPaymentDto.Amount does not come from the caller.
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage(_ => (string)localizer["Validation.Positive"]!);
    }
}

/// <summary>
/// Интеграционное событие: состав платежей заказа изменился. Подписчики пересчитывают
/// метрики заказа (<c>PaidSum</c>, сводные отчёты); <c>Paid</c> — свежая сумма приёмов.
/// </summary>
public sealed record OrderPaymentsChangedEvent(Guid OrderId, decimal Paid) : DomainEvent;
