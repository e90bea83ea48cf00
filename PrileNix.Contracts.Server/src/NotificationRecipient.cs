namespace PrileNix.Contracts.Server;

/// <summary>Who a notification goes to: their addresses on the channels, the user or customer they are, and the channel they prefer.</summary>
public sealed record NotificationRecipient(
    string Name,
    string? Email = null,
    string? Phone = null,
    Guid? UserId = null,
    Guid? CustomerId = null,
    string? PreferredChannel = null);
