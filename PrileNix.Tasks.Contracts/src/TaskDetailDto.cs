/*
 * Full view of one task: the shared summary plus description, links, checklist items, entries and
 * the CanChange flag.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Tasks.Contracts;

public sealed record TaskDetailDto(
    TaskSummaryDto Task,
    string? Description,
    IReadOnlyList<TaskLinkDto> Links,
    IReadOnlyList<TaskChecklistItemDto> Checklist,
    IReadOnlyList<TaskEntryDto> Entries,
    bool CanChange);

public sealed record TaskAssigneeDto(Guid? UserId, Guid? GroupId, string? Name);
