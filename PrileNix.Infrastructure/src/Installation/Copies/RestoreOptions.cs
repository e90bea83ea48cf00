namespace PrileNix.Infrastructure.Installation.Copies;

/// <summary>
/// Что именно разворачивать из копии и как.
/// </summary>
public sealed record RestoreOptions(
    string File,
    string? Password,
    IReadOnlyList<string> Databases,
    bool DryRun,
    bool SkipFiles);
