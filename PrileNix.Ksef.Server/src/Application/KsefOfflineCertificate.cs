/*
 * Builds X509 certificates with private keys from the ksef plugin secrets and signs the
 * certificate link used in the QR code. LoadAsync and LoadAuthenticationAsync read a certificate,
 * a key and an optional password, then pass them to Load. Load normalises both to PEM through
 * FromDer and Pem and tries each candidate key format in turn. CertificateUrl uses the loaded
 * private key to sign the link path.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Certyfikaty KSeF (offline i uwierzytelniający) z sekretów wtyczki: DER w Base64 albo PEM.
/// Klucz prywatny: PKCS#8, PKCS#1, SEC1 albo zaszyfrowany PKCS#8 (z hasłem).
/// </summary>
public sealed partial class KsefOfflineCertificate(IPluginSecrets secrets)
{
    public async Task<X509Certificate2?> LoadAsync(CancellationToken cancellationToken)
    {
        var certificate = await secrets.GetAsync("ksef", "offline_certificate", cancellationToken);
        var key = await secrets.GetAsync("ksef", "offline_key", cancellationToken);
        // If either secret is missing, no certificate is configured, so null is returned rather
        // than an error; the password is read only once both are present.
        if (string.IsNullOrWhiteSpace(certificate) || string.IsNullOrWhiteSpace(key))
            return null;
        var password = await secrets.GetAsync("ksef", "offline_key_password", cancellationToken);
        return Load(certificate, key, password);
    }

    /// <summary>Certyfikat uwierzytelniający — ten sam format co offline (DER po Base64 albo PEM).</summary>
    public async Task<X509Certificate2?> LoadAuthenticationAsync(CancellationToken cancellationToken)
    {
        var certificate = await secrets.GetAsync("ksef", "auth_certificate", cancellationToken);
        var key = await secrets.GetAsync("ksef", "auth_key", cancellationToken);
        if (string.IsNullOrWhiteSpace(certificate) || string.IsNullOrWhiteSpace(key))
            return null;
        var password = await secrets.GetAsync("ksef", "auth_key_password", cancellationToken);
        try
        {
            return Load(certificate, key, password);
        }
        catch (DomainException e) when (e.Code == "ksef_offline_certificate_invalid")
        {
            throw new DomainException("ksef_auth_certificate_invalid", e.Arguments.FirstOrDefault() ?? "");
        }
    }

    public static X509Certificate2 Load(string certificatePem, string keyPem, string? password)
    {
        var certText = Pem(certificatePem.Contains("-----BEGIN", StringComparison.Ordinal) ? certificatePem
            : FromDer(certificatePem, "CERTIFICATE"));
        // Non-PEM key text without a password may be PKCS#8, PKCS#1 or SEC1 DER, so all three
        // labels are tried; with a password, only the encrypted PKCS#8 label applies.
        IEnumerable<string> keysText = (keyPem.Contains("-----BEGIN", StringComparison.Ordinal)
            ? [Pem(keyPem)]
            : string.IsNullOrEmpty(password) ? [FromDer(keyPem, "PRIVATE KEY"), FromDer(keyPem, "RSA PRIVATE KEY"), FromDer(keyPem, "EC PRIVATE KEY")]
            : [FromDer(keyPem, "ENCRYPTED PRIVATE KEY")]);
        // Only the first failure is kept for the final error message; later format attempts do not
        // overwrite it.
        Exception? last = null;
        foreach (var key in keysText)
        {
            try
            {
                using var combined = string.IsNullOrEmpty(password) ? X509Certificate2.CreateFromPem(certText, key)
                    : X509Certificate2.CreateFromEncryptedPem(certText, key, password);
                // Reloading from exported PFX bytes gives a certificate independent of combined,
                // which is disposed when the using scope ends; its key is marked exportable.
                return X509CertificateLoader.LoadPkcs12(combined.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                last ??= e;
            }
        }
        throw new DomainException("ksef_offline_certificate_invalid", last?.Message ?? "");
    }

    /// <summary>
    /// Treść DER zapisana w Base64 zamieniona na PEM z podaną etykietą; treść, która nie jest
    /// poprawnym Base64, wraca bez zmian.
    /// </summary>
    internal static string FromDer(string base64, string label)
    {
        var compact = Regex.Replace(base64, @"\s+", "");
        // Decoded bytes are always fewer than the Base64 characters, so a buffer of compact.Length
        // is large enough.
        Span<byte> der = new byte[compact.Length];
        return Convert.TryFromBase64String(compact, der, out _)
            ? Pem($"-----BEGIN {label}-----{compact}-----END {label}-----")
            : base64;
    }

    /// <summary>
    /// Adres kodu QR certyfikatu: https://{host z URL-a QR}/certificate/Nip/{NIP sprzedawcy}/{NIP sprzedawcy}/
    /// {numer seryjny certyfikatu}/{skrót faktury}/{podpis w Base64Url}.
    /// </summary>
    public static string CertificateUrl(string qrBaseUrl, string sellerNip, string invoiceHash, X509Certificate2 certificate)
    {
        var host = new Uri(qrBaseUrl).Host;
        var target = $"{host}/certificate/Nip/{sellerNip}/{sellerNip}/{certificate.SerialNumber}/{invoiceHash}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(target));
        byte[] signature;
        // An RSA key signs the SHA-256 digest with PSS padding; an EC key signs it in the
        // fixed-width r and s concatenated format.
        var rsa = certificate.GetRSAPrivateKey();
        if (rsa is not null)
            signature = rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        else if (certificate.GetECDsaPrivateKey() is { } ecdsa)
            signature = ecdsa.SignHash(digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        else
            throw new DomainException("ksef_offline_certificate_invalid", "no private key");
        return "https://" + target + "/" + Base64Url(signature);
    }

    /// <summary>
    /// Example: bytes FB FF encode as "+/8=" in standard Base64 and come out as "-_8".
    /// </summary>
    public static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static string Pem(string text)
    {
        // Only the first block whose END label matches its BEGIN label is used, and text outside
        // it is dropped; text without such a block is returned unchanged.
        var match = PemBlock().Match(text.Trim());
        if (!match.Success)
            return text;
        var body = Regex.Replace(match.Groups["body"].Value, @"\s+", "");
        // The body is re-wrapped at 64 characters, so a 100-character body gives (100 + 63) / 64 =
        // 2 lines of 64 and 36.
        var lines = Enumerable.Range(0, (body.Length + 63) / 64).Select(i => body.Substring(i * 64, Math.Min(64, body.Length - i * 64)));
        return $"-----BEGIN {match.Groups["label"].Value}-----\n{string.Join("\n", lines)}\n-----END {match.Groups["label"].Value}-----\n";
    }

    [GeneratedRegex(@"-----BEGIN (?<label>[A-Z0-9 ]+)-----(?<body>[\s\S]*?)-----END \k<label>-----")]
    private static partial Regex PemBlock();
}
