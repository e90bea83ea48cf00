using System.Collections.Generic;

namespace PrileNix.Tasks.Contracts;

// The board is built for the statuses, so its shape is fixed in Contracts.
public static class TaskBoard
{
    // How many days the cut-off on the Done column shows (5B.5).
    public const int DoneDays = 14;

    /// <summary>
    /// The list order is the board's column order; Done, cut to DoneDays, comes last.
    /// </summary>
    public static readonly IReadOnlyList<WorkTaskStatus> Columns =
    [
        WorkTaskStatus.New,
        WorkTaskStatus.InProgress,
        WorkTaskStatus.OnHold,
        WorkTaskStatus.WaitingForCustomer,
        WorkTaskStatus.Done,
    ];
}
