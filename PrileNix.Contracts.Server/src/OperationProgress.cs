namespace PrileNix.Contracts.Server;

/// <summary>Silence, for a caller speaking for the whole of a run that already counts its own steps.</summary>
public sealed class NoProgress : IOperationProgress
{
	/// <summary>
	/// Stateless, so one shared instance serves every caller.
	/// </summary>
	public static readonly NoProgress Instance = new();

	/// <summary>
	/// Both members discard their input, so nothing ever reaches the user.
	/// </summary>
	public void Step(string key, params object[] arguments) { }

	public void Count(int done, int? total = null) { }
}

/// <summary>
/// What a task tells the user: `TitleKey`/`TitleArgs` name the translated text, `TextKey`/`TextArgs`
/// the optional longer one, and `Link` is an `"action:id"` reference to open.
/// </summary>
public sealed record UserNotice(
	string Source,
	string TitleKey,
	IReadOnlyList<string> TitleArgs,
	string? TextKey = null,
	IReadOnlyList<string>? TextArgs = null,
	string? Link = null
);
