namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Powiązanie wiadomości z pozycją CRM.
/// Kind: task / doc / sales / client / contact.
/// </summary>
public sealed class MailLink
{
    /// <summary>
    /// There is no surrogate key. The key (MessageId, Kind, TargetId) allows at most one link per
    /// message, kind and target.
    /// </summary>
    public Guid MessageId { get; set; }
    public string Kind { get; set; } = "";
    public Guid TargetId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>true = powiązanie ręczne (auto-linking go nie nadpisuje).</summary>
    public bool Manual { get; set; }
    /// <summary>Ręczne zerwanie automatycznego dopasowania; przeżywa kolejne synchronizacje.</summary>
    public bool Excluded { get; set; }
}
