/*
 * Task fields shared by board cards and the detail view; due date and time are separate, and Color
 * defaults to None.
 */
using System;

namespace PrileNix.Tasks.Contracts;

public sealed record TaskSummaryDto(
    Guid Id,
    string Title,
    WorkTaskStatus Status,
    WorkTaskPriority Priority,
    DateOnly? DueDate,
    TimeOnly? DueTime,
    Guid? AssigneeUserId,
    Guid? AssigneeGroupId,
    string? AssigneeName,
    string AuthorName,
    DateTimeOffset CreatedAt,
    string? Category,
    TaskColor Color = TaskColor.None);
