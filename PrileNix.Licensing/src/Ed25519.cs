using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PrileNix.Licensing;

/// <summary>
/// Ed25519 verification of our signed envelopes (<see cref="Signed"/>), built on the
/// <b>BouncyCastle</b> library.
/// </summary>
public static class Ed25519
{
    /// <summary>The size of the public key in bytes.</summary>
    public const int KeySize = 32;

    /// <summary>
    /// Is the signature of the data valid against this public key? A key or a signature of the
    /// wrong length is "no".
    /// </summary>
    public static bool Verify(byte[] publicKey, byte[] data, byte[] signature)
    {
        // Checked up front so a wrong-length key or signature is a plain false; an Ed25519
        // signature is 64 bytes.
        if (publicKey.Length != KeySize || signature.Length != 64) return false;
        Ed25519Signer verifier = new();
        // false puts the signer in verify mode.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }
}
