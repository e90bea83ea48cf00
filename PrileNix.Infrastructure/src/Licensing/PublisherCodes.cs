namespace PrileNix.Infrastructure.Licensing;

/// <summary>The HTTP statuses by which the publisher refuses an activation.</summary>
public enum PublisherCodes
{
    /// <summary>No licence is issued to this activation key.</summary>
    UnknownKey = 404,
    /// <summary>A full activation limit: the key is bound to as many installations as it may be.</summary>
    LimitReached = 409,
    /// <summary>The key was withdrawn by the publisher.</summary>
    RevokedKey = 410,
}

/// <summary>Error codes (translation keys) of a failed activation at the publisher.</summary>
public static class DomainErrorCodes
{
    public const string PublisherUnreachable = "publisher_unreachable";
    public const string PublisherKeyUnknown = "publisher_key_unknown";
    public const string PublisherKeyRevoked = "publisher_key_revoked";
    public const string PublisherLimitReached = "publisher_limit_reached";
}
