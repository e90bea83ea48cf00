namespace PrileNix.Mail.Server.Infrastructure;

/// <summary>
/// Wpis dostępu do konta wspólnego: użytkownik lub grupa + czy może wysyłać z tego adresu.
/// </summary>
public sealed class MailAccountAccess
{
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid AccountId { get; set; }
    /// <summary>
    /// Both UserId and GroupId are indexed, so grants can be looked up per user and per group.
    /// </summary>
    public Guid? UserId { get; set; }
    public Guid? GroupId { get; set; }
    /// <summary>Wysyłanie z adresu konta (from); rozdzielone od samego oglądania.</summary>
    public bool CanSend { get; set; }
}
