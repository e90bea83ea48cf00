namespace PrileNix.Tasks.Contracts;

/// <summary>What a task is about: Kind names the target (see TaskLinkKinds), Label is its caption.</summary>
public sealed record TaskLinkDto(string Kind, Guid TargetId, string Label);

public sealed record TaskChecklistItemDto(Guid Id, string Text, bool Done);

/// <summary>One history entry; From and To carry the old and new value of a change.</summary>
public sealed record TaskEntryDto(
    DateTimeOffset At,
    string UserName,
    TaskEntryKind Kind,
    string? Text,
    string? From,
    string? To);

/// <summary>Link kinds the modules write, and the client page each one opens.</summary>
public static class TaskLinkKinds
{
    public const string Customer = "customer";
    public const string SalesDocument = "sales.document";
    public const string SalesOrder = "sales.order";
    public const string MailMessage = "mail.message";
    public const string Stocktaking = "inventory.stocktaking";

    /// <summary>The page of the target, or null for kinds with no page to open.</summary>
    public static string? Route(string kind, Guid targetId) => kind switch
    {
        Customer => $"sales/customers/{targetId}",
        SalesDocument => $"sales/documents/{targetId}",
        SalesOrder => $"sales/orders/{targetId}",
        MailMessage => $"mail?message={targetId}",
        Stocktaking => $"inventory/stocktakings/{targetId}",
        _ => null
    };
}
