/*
 * Exception for list expression errors that exposes the code, position and optional detail.
 */
namespace PrileNix.Contracts.Lists;

public sealed class ListExpressionException(string code, int position, string? detail = null)
	: Exception(detail is null ? $"{code} at {position}" : $"{code} at {position}: {detail}")
{
	public string Code { get; } = code;

	public int Position { get; } = position;

	public string? Detail { get; } = detail;
}
