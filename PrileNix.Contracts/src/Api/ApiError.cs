namespace PrileNix.Contracts.Api;

/// <summary>The error envelope every handled failure comes back as: a stable code, a
/// message for the user, and <see cref="Errors"/> only for validation problems.</summary>
public sealed record ApiError(
    string Code,
    string Message,
    int Status = 0,
    IReadOnlyDictionary<string, string[]>? Errors = null);
