/*
 * Maps create actions to window component types: Open raises Requested with the mapped type for a
 * listener to show, and NotifyCreated passes a created record on to Created subscribers.
 */
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>The application's create windows, resolved from the container.</summary>
public sealed class CreateWindowService : ICreateWindows
{
    private readonly Dictionary<string, Type> _windows;

    /// <summary>
    /// DistinctBy keeps the first definition per action, so duplicates never reach ToDictionary and
    /// throw; keys match case-sensitively.
    /// </summary>
    public CreateWindowService(IEnumerable<CreateWindowDefinition> definitions) =>
        _windows = definitions.DistinctBy(d => d.Action)
            .ToDictionary(d => d.Action, d => d.ComponentType, StringComparer.Ordinal);

    public event Action<CreatedRecord>? Created;
    public event Action<Type, string, AfterCreate>? Requested;

    public bool Has(string action) => _windows.ContainsKey(action);

    public void Open(string action, AfterCreate after = AfterCreate.Stay)
    {
        // An unregistered action is silently ignored.
        if (_windows.TryGetValue(action, out Type? window))
            Requested?.Invoke(window, action, after);
    }

    public void NotifyCreated(CreatedRecord record) => Created?.Invoke(record);
}
