namespace PrileNix.Contracts.Operations;

public enum OperationState { Running, Done, Failed }

/// <summary>A background operation as its owner sees it: the title, the current step, the count and how it ended.</summary>
public sealed record OperationDto(
    Guid Id,
    string Kind,
    string TitleKey,
    IReadOnlyList<string> TitleArgs,
    OperationState State,
    string? StepKey,
    IReadOnlyList<string> StepArgs,
    int? Done,
    int? Total,
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    string? ResultKey,
    IReadOnlyList<string> ResultArgs,
    string? Link);
