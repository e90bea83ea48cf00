/*
 * Records for a bulk-settlement preview: one line per settlement with its amount, date and any
 * problem, plus the batch's kind, date mode, count, total and settle flag.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Finance.Contracts;

public sealed record SettleManyLineDto(
    Guid SettlementId,
    string Number,
    string CustomerName,
    DateOnly IssueDate,
    DateOnly DueDate,
    decimal Amount,
    string Currency,
    DateOnly? Date,
    string? Problem,
    bool Blocking,
    bool Skipped
);

public sealed record SettleManyPreviewDto(
    SettlementKind Kind,
    SettleDateMode DateMode,
    IReadOnlyList<SettleManyLineDto> Lines,
    int Count,
    decimal Total,
    bool CanSettle
);
