namespace PrileNix.Infrastructure.Licensing;

/// <summary>The public key that licence signatures are checked with.</summary>
public sealed class LicenseTrust(byte[] publicKey)
{
    /// <summary>
    /// Every signature check in LicenseService.Read uses this key.
    /// </summary>
    public byte[] PublicKey { get; } = publicKey;
}
