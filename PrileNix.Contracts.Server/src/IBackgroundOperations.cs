using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Server;

/// <summary>Runs long work in the background, in its own scope and the starting user's database, reporting progress.</summary>
public interface IBackgroundOperations
{
    /// <summary>
    /// Starts <paramref name="work"/> and returns the running operation at once. With
    /// <paramref name="single"/> set, a second start under the same marker returns the operation
    /// that is still running instead.
    /// </summary>
    OperationDto Start(
        string kind,
        string titleKey,
        IReadOnlyList<string> titleArguments,
        Func<IServiceProvider, IOperationProgress, CancellationToken, Task<OperationResult>> work,
        string? single = null);

    /// <summary>Opens an operation the caller runs itself and must finish.</summary>
    IOperationHandle Begin(string kind, string titleKey, IReadOnlyList<string> titleArguments);
}

public static class BackgroundOperationsExtensions
{
    /// <summary>Starts an operation whose title takes no arguments; <paramref name="module"/> is the single-run marker.</summary>
    public static OperationDto Start(
        this IBackgroundOperations operations,
        string kind,
        string titleKey,
        Func<IServiceProvider, IOperationProgress, CancellationToken, Task<OperationResult>> work,
        string? module = null) =>
        operations.Start(kind, titleKey, [], work, module);
}
