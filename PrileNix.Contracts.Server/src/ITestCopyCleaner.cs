/*
 * Declares one asynchronous, cancellable contract that cleans a test copy.
 */
namespace PrileNix.Contracts.Server;

/// <summary>Очистка тестовой копии.</summary>
public interface ITestCopyCleaner
{
    /// <summary>
    /// The returned task is the only signal of completion or failure.
    /// </summary>
    Task CleanAsync(CancellationToken cancellationToken);
}
