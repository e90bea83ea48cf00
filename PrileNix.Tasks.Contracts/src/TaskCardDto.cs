using System.Collections.Generic;

namespace PrileNix.Tasks.Contracts;

// A card of the Kanban board: the task's visible content plus the pieces the UI
// and the copilot tools keep asking for — checklist progress and the
// kinds of the task's links — pre-aggregated; IsNew marks a new card;
// CanChange is w_change for this very task, so the snapshot tells the model
// "allowed / forbidden" in advance.
public sealed record TaskCardDto(
    TaskSummaryDto Task,
    int ChecklistDone,
    int ChecklistTotal,
    IReadOnlyList<string> LinkKinds,
    bool IsNew,
    bool CanChange);
