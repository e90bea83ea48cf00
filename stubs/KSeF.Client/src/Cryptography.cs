// Stand-in for the KSeF client library (KSeF.Client, not served): the cryptography service
// PrileNix.Ksef.Server calls. Warmup reads the server's public-key certificates; a session key is
// AES-256 (CBC, PKCS#7) sent RSA-OAEP-SHA256-encrypted; hashes are SHA-256 in base64.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Http;

namespace KSeF.Client.Core.Interfaces.Services
{
    public interface ICryptographyService
    {
        /// <summary>Fetches the server's public-key certificates; needed before any encryption.</summary>
        Task WarmupAsync(CancellationToken cancellationToken);

        /// <summary>A fresh AES-256 key and IV, the key encrypted for the server.</summary>
        EncryptionData GetEncryptionData();

        byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv);

        FileMetadata GetMetaData(byte[] content);
    }
}

namespace KSeF.Client.Api.Services
{
    using KSeF.Client.Core.Interfaces.Services;

    /// <summary>When the certificates are fetched: at start-up, or only on WarmupAsync.</summary>
    public enum CryptographyServiceWarmupMode { Disabled, Blocking }

    internal sealed class CryptographyService(CertificateClient certificates) : ICryptographyService
    {
        private X509Certificate2? symmetricKeyCertificate;
        private X509Certificate2? tokenCertificate;

        public async Task WarmupAsync(CancellationToken cancellationToken)
        {
            var list = await certificates.GetPublicKeyCertificatesAsync(cancellationToken);
            X509Certificate2 For(string usage) => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(
                (list.FirstOrDefault(c => c.Usage.Contains(usage))
                 ?? throw new InvalidOperationException($"KSeF sent no {usage} certificate.")).Certificate));
            symmetricKeyCertificate = For("SymmetricKeyEncryption");
            tokenCertificate = For("KsefTokenEncryption");
        }

        public EncryptionData GetEncryptionData()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            var iv = RandomNumberGenerator.GetBytes(16);
            return new EncryptionData
            {
                CipherKey = key,
                CipherIv = iv,
                EncryptionInfo = new EncryptionInfo
                {
                    EncryptedSymmetricKey = Convert.ToBase64String(Rsa(Certificate(symmetricKeyCertificate), key)),
                    InitializationVector = Convert.ToBase64String(iv),
                },
            };
        }

        public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            return aes.EncryptCbc(content, iv, PaddingMode.PKCS7);
        }

        public FileMetadata GetMetaData(byte[] content) =>
            new() { HashSHA = Convert.ToBase64String(SHA256.HashData(content)), FileSize = content.LongLength };

        /// <summary>The KSeF token with its challenge timestamp, encrypted for the server.</summary>
        internal byte[] EncryptKsefToken(byte[] content) => Rsa(Certificate(tokenCertificate), content);

        private static X509Certificate2 Certificate(X509Certificate2? certificate) =>
            certificate ?? throw new InvalidOperationException("KSeF cryptography is not warmed up (WarmupAsync).");

        private static byte[] Rsa(X509Certificate2 certificate, byte[] content)
        {
            using var rsa = certificate.GetRSAPublicKey() ?? throw new InvalidOperationException("KSeF certificate holds no RSA key.");
            return rsa.Encrypt(content, RSAEncryptionPadding.OaepSHA256);
        }
    }
}
