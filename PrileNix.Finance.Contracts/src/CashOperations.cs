using FluentValidation;
using Microsoft.Extensions.Localization;

namespace PrileNix.Finance.Contracts;

/// <summary>The direction of a cash movement.</summary>
public enum CashDirection
{
    /// <summary>
    /// The numeric values are set explicitly. Renumbering would change the meaning of any stored or
    /// transmitted value.
    /// </summary>
    Income = 0,
    Expense = 1
}

/// <summary>The state of a cash report.</summary>
public enum CashReportStatus
{
    /// <summary>
    /// The numbers are fixed explicitly. Open is 0, so an unset status reads as Open.
    /// </summary>
    Open = 0,
    Closed = 1
}

/// <summary>Cash withdrawals and deposits at a point of sale's cash register. Implemented by the Finance module.</summary>
public interface ICashOperations
{
    /// <summary>Registers withdrawing cash from a point of sale's cash register.</summary>
    Task<CashMoveResult> PayOutAsync(CashMoveRequest request, CancellationToken cancellationToken = default);

    /// <summary>Registers depositing cash into a point of sale's cash register.</summary>
    Task<CashMoveResult> PayInAsync(CashMoveRequest request, CancellationToken cancellationToken = default);
}
