using System.Globalization;
using System.Linq;

namespace PrileNix.Contracts.Server;

/// <summary>
/// The outcome of an operation: whether it succeeded, the translation key that summarises it,
/// the arguments for that text, and optionally an object to open.
/// </summary>
public sealed record OperationResult(
	bool Success,
	string MessageKey,
	IReadOnlyList<string> Arguments,
	string? Link = null
)
{
	/// <summary>
	/// Arguments are formatted with the invariant culture, so 1.5 is always "1.5"; a null argument
	/// becomes an empty string.
	/// </summary>
	public static OperationResult Done(string key, params object[] arguments) =>
		new(true, key, Texts(arguments));

	/// <summary>
	/// Formats arguments exactly as Done does; neither sets a Link.
	/// </summary>
	public static OperationResult Failed(string key, params object[] arguments) =>
		new(false, key, Texts(arguments));

	/// <summary>Names an object to open when clicked, as an `"action:id"` reference.</summary>
	public OperationResult WithLink(string link) => this with { Link = link };

	/// <summary>Arguments cross the wire as strings — the client only ever shows them.</summary>
	public static IReadOnlyList<string> Texts(IEnumerable<object> arguments) =>
		arguments.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList();
}
