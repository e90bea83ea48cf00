namespace PrileNix.Licensing;

/// <summary>
/// The overseer's Ed25519 PUBLIC key — compiled in. The matching private key never leaves
/// the overseer's control; only software whose binaries carry this key accepts it. Keys and
/// manifests signed with another key fail the check exactly like a tampered file does — by design.
/// </summary>
public static class PublisherKey
{
    /// <summary>Raw Ed25519 public key, base64.</summary>
    public const string Public = "DpBLXUImqNGxJr6ovnEf+pt5Cw/vTfJ6oO3qzF1y60I=";

    /// <summary>
    /// Decoded anew on every read, so each caller gets its own array; changing one cannot alter the
    /// key others verify with.
    /// </summary>
    public static byte[] Bytes => Convert.FromBase64String(Public);
}
