namespace PrileNix.Contracts.Server;

/// <summary>Whether the notification channels can deliver.</summary>
public interface INotificationChannels
{
    /// <summary>True when a channel of that name, from an available plugin, can deliver now.</summary>
    Task<bool> IsAvailableAsync(string name, CancellationToken cancellationToken = default);
}
