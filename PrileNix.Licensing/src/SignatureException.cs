namespace PrileNix.Licensing;

/// <summary>A signed file is not ours, or has been altered.</summary>
public sealed class SignatureException(string reason) : Exception(reason)
{
    /// <summary>
    /// Short codes such as 'format', 'signature', 'unsigned' or 'files: …', shown inside user
    /// messages.
    /// </summary>
    public string Reason { get; } = reason;
}
