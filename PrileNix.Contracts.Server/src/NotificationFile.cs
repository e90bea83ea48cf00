namespace PrileNix.Contracts.Server;

/// <summary>A file attached to a rendered notification message.</summary>
public sealed record NotificationFile(string FileName, string ContentType, byte[] Content);
