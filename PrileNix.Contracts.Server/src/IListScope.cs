namespace PrileNix.Contracts.Server;

/// <summary>Narrows a list to what the current request may see (e.g. the chosen point of sale).</summary>
public interface IListScope
{
    /// <summary>The filter for the list, or null when this scope does not narrow it.</summary>
    Task<ListScopeFilter?> FilterAsync(string listKey, CancellationToken cancellationToken);
}

/// <summary>
/// A SQL condition written in code: <c>{t}</c> stands for the list's table and <c>{0}</c>,
/// <c>{1}</c>… for <see cref="Values"/>, which are sent as parameters.
/// </summary>
public sealed record ListScopeFilter(string Sql, IReadOnlyList<object> Values);
