using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Plugins;

namespace PrileNix.Infrastructure.Notifications;

/// <summary>
/// Whether a channel of a given name can deliver now.
/// </summary>
public sealed class NotificationChannelState : INotificationChannels
{
    private readonly IEnumerable<INotificationChannel> _channels;
    private readonly PluginAvailability? _availability;

    public NotificationChannelState(IEnumerable<INotificationChannel> channels, PluginAvailability? availability = null)
    {
        _channels = channels;
        _availability = availability;
    }

    /// <summary>
    /// True when any channel of that name, from an available plugin, can deliver now: more than one
    /// channel can share a name.
    /// </summary>
    public async Task<bool> IsAvailableAsync(string name, CancellationToken cancellationToken = default)
    {
        // Uses the same plugin filter as the sender, so both treat a channel's availability alike.
        foreach (var channel in _channels.Where(c => c.Name == name
                                                     && (_availability?.IsTypeAvailable(c.GetType()) ?? true)))
        {
            // Stops at the first channel that can deliver. No matching channel, or an empty list,
            // gives false.
            if (await channel.IsAvailableAsync(cancellationToken))
            {
                return true;
            }
        }

        return false;
    }
}
