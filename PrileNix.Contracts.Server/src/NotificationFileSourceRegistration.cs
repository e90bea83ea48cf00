namespace PrileNix.Contracts.Server;

/// <summary>
///     Announces a <see cref="NotificationFileSource" /> to the sender, which caches the
///     mapping from source key to implementation type once at startup.
/// </summary>
public sealed record NotificationFileSourceRegistration(string Key, Type SourceType);
