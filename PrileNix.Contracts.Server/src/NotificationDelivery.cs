namespace PrileNix.Contracts.Server;

/// <summary>What the channels are shown about a notification — without the message body.</summary>
public sealed record NotificationDelivery(
    Guid Id,
    string? Template,
    string Address,
    string? PreferredChannel,
    bool OnlyPreferredChannel,
    bool HasAttachments);
