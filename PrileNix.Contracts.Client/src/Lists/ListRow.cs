using System.Dynamic;

namespace PrileNix.Contracts.Client.Lists;

// A row handed to action code over the ExpandoObject the grid holds: a column's path is written with dots for
// the joins, and the row's keys hold those dots as `__`.
public sealed class ListRow(ExpandoObject row)
{
    internal const string IdKey = "__id";
    private readonly IDictionary<string, object?> _values = row;

    /// <summary>
    /// A missing or unparseable id gives Guid.Empty rather than throwing.
    /// </summary>
    public Guid Id => Guid.TryParse(_values.TryGetValue(IdKey, out var v) ? v?.ToString() : null, out var guid) ? guid : default;

    /// <summary>
    /// The path "Customer.Name" is read from the key "Customer__Name". A key that is missing reads
    /// as null.
    /// </summary>
    public object? this[string path] => _values.TryGetValue(Alias(path), out var v) ? v : null;
    public string? Text(string path) => this[path]?.ToString();

    // The value as an enum member; a text no member has is null.
    public TEnum? Enum<TEnum>(string path) where TEnum : struct, System.Enum =>
        System.Enum.TryParse<TEnum>(Text(path), out var value) ? value : null;

    /// <summary>
    /// Replaces every dot, so the path "A.B.C" becomes the key "A__B__C".
    /// </summary>
    internal static string Alias(string path) => path.Replace(".", "__");
}
