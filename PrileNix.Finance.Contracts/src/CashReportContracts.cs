/*
 * Immutable records that describe a cash report's period, balances, status and operation count; a
 * register's state can embed its last report, or null.
 */
namespace PrileNix.Finance.Contracts;

public sealed record CashReportDto(
    Guid Id,
    Guid RegisterId,
    string Number,
    DateOnly FromDate,
    DateOnly? ToDate,
    decimal OpeningBalance,
    decimal Income,
    decimal Expense,
    decimal ClosingBalance,
    CashReportStatus Status,
    int OperationCount);

/// <summary>
/// LastReport is nullable, so a register can be described without any report.
/// </summary>
public sealed record RegisterStateDto(
    Guid Id,
    string Code,
    string Name,
    RegisterType Type,
    CashReportDto? LastReport,
    bool CanReopen);
