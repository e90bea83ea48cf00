using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>The banner the floating window hosts renders from here.</summary>
public sealed class Notifier : INotifier
{
    /// <summary>
    /// The bool is true for an error. With no subscriber, the message is dropped.
    /// </summary>
    public event Action<string, bool>? Raised;

    public void Success(string message) => Raised?.Invoke(message, false);
    public void Error(string message) => Raised?.Invoke(message, true);
}
