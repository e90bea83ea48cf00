namespace PrileNix.Contracts.Lists;

/// <summary>
/// Describes a faulty list filter expression; Detail may be null.
/// </summary>
public sealed class ListExpressionException : Exception
{
	public string Code { get; }

	public int Position { get; }

	public string? Detail { get; }
}
