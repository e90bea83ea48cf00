namespace PrileNix.Contracts.Server;

/// <summary>
///     Raised by <see cref="PersistentNotificationSender.Send" /> when a persisted notification
///     was not accepted by the dispatch store — in every replica — and cannot be queued for at
///     all, so would otherwise be dropped quietly.
/// </summary>
public sealed class NotificationRefusedException : Exception
{
    /// <summary>
    /// The inner exception is optional, so a refusal can stand alone or wrap the store's failure.
    /// </summary>
    public NotificationRefusedException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
