using PrileNix.Contracts.Licensing;

namespace PrileNix.Licensing;

/// <summary>The signed license file: format, verification, central decode (D21–D24).</summary>
public static class LicenseFile
{
    /// <summary>The format marker; what keeps another of our envelopes from being read as a license.</summary>
    public const string Format = "prilenix-license/1";

    /// <summary>The license file's extension.</summary>
    public const string Extension = ".tfclicense";

    /// <summary>
    /// Verifies a license file and decodes its content. Throws <see cref="SignatureException"/>
    /// if the file is not ours, has been altered, or is of another version — all rejected the
    /// same way; the instance runs step-down with nothing lost (D5).
    /// </summary>
    public static LicenseData Read(string content, byte[] publicKey)
    {
        // The envelope check comes first; the version is read only from a payload whose signature
        // has already held.
        LicenseData data = Signed.Open<LicenseData>(content, Format, publicKey);
        // Any version but 1 is rejected with the same exception as a bad signature, so callers
        // need no separate path for it.
        if (data.Version != 1) throw new SignatureException("version");
        return data;
    }
}
