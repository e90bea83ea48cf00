/*
 * Runs result-less work through the unit of work's value-returning ExecuteAsync, supplying a null
 * result that callers never see.
 */
namespace PrileNix.Contracts.Server;

public static class UnitOfWorkExtensions
{
	public static Task ExecuteAsync(
		this IUnitOfWork unitOfWork,
		Func<CancellationToken, Task> work,
		CancellationToken cancellationToken = default
	) =>
		unitOfWork.ExecuteAsync(
			async ct =>
			{
				await work(ct);
				return (object?)null;
			},
			cancellationToken
		);
}
