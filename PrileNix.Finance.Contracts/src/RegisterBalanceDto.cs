/*
 * Immutable record holding a register's identity, type, balance, today's income and expense, and
 * an open-report flag.
 */
using System;

namespace PrileNix.Finance.Contracts;

public sealed record RegisterBalanceDto(
    Guid Id,
    string Code,
    string Name,
    RegisterType Type,
    decimal Balance,
    decimal TodayIncome,
    decimal TodayExpense,
    bool HasOpenReport
);
