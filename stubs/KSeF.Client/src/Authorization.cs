// Stand-in for the KSeF client library (KSeF.Client, not served): authentication as
// PrileNix.Ksef.Server calls it — AuthCoordinator (challenge, KSeF token or signed request, status,
// redeem) and SignatureService, which signs the request XML with the certificate (an enveloped
// XML-DSig signature, RSA-SHA256 or ECDSA-SHA256, the certificate in KeyInfo).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using KSeF.Client.Core.Models.Authorization;

namespace KSeF.Client.Api.Services;

public sealed class AuthCoordinator(IAuthorizationClient client)
{
    /// <summary>The namespace of the authentication request XML.</summary>
    public const string AuthNamespace = "http://ksef.mf.gov.pl/auth/token/2.0";

    /// <summary>Authenticates with a request XML signed by <paramref name="sign"/> (a certificate).</summary>
    public async Task<AuthenticationOperationStatusResponse> AuthAsync(
        AuthenticationTokenContextIdentifierType contextIdentifierType,
        string contextIdentifier,
        AuthenticationTokenSubjectIdentifierTypeEnum subjectIdentifierType,
        Func<string, Task<string>> sign,
        CancellationToken cancellationToken = default)
    {
        var challenge = await client.GetAuthChallengeAsync(cancellationToken);
        XNamespace ns = AuthNamespace;
        var request = new XDocument(new XElement(ns + "AuthTokenRequest",
            new XElement(ns + "Challenge", challenge.Challenge),
            new XElement(ns + "ContextIdentifier", new XElement(ns + contextIdentifierType.ToString(), contextIdentifier)),
            new XElement(ns + "SubjectIdentifierType", subjectIdentifierType.ToString()))).ToString(SaveOptions.DisableFormatting);
        var submitted = await client.SubmitXadesAuthRequestAsync(await sign(request), cancellationToken);
        return await RedeemAsync(submitted, cancellationToken);
    }

    /// <summary>Authenticates with a KSeF token, sent encrypted together with the challenge timestamp.</summary>
    public async Task<AuthenticationOperationStatusResponse> AuthKsefTokenAsync(
        AuthenticationTokenContextIdentifierType contextIdentifierType,
        string contextIdentifier,
        string ksefToken,
        ICryptographyService cryptographyService,
        CancellationToken cancellationToken = default)
    {
        var crypto = cryptographyService as CryptographyService
            ?? throw new InvalidOperationException("KSeF token authentication needs the library's cryptography service.");
        var challenge = await client.GetAuthChallengeAsync(cancellationToken);
        var encrypted = crypto.EncryptKsefToken(Encoding.UTF8.GetBytes($"{ksefToken}|{challenge.Timestamp.ToUnixTimeMilliseconds()}"));
        var submitted = await client.SubmitKsefTokenAuthRequestAsync(new AuthKsefTokenRequest
        {
            Challenge = challenge.Challenge,
            ContextIdentifier = new ContextIdentifier { Type = contextIdentifierType.ToString(), Value = contextIdentifier },
            EncryptedToken = Convert.ToBase64String(encrypted),
        }, cancellationToken);
        return await RedeemAsync(submitted, cancellationToken);
    }

    // Status 100 is still in progress, 200 done; anything else ends the attempt. Read at most 30 times, 1 s apart.
    private async Task<AuthenticationOperationStatusResponse> RedeemAsync(SignatureResponse submitted, CancellationToken cancellationToken)
    {
        var token = submitted.AuthenticationToken.Token;
        for (var attempt = 0; ; attempt++)
        {
            var status = (await client.GetAuthStatusAsync(submitted.ReferenceNumber, token, cancellationToken)).Status;
            if (status.Code == 200)
                return await client.GetAccessTokenAsync(token, cancellationToken);
            if (status.Code != 100 || attempt >= 30)
                throw new InvalidOperationException($"KSeF authentication failed: {status.Code} {status.Description}"
                    + (status.Details is { Count: > 0 } details ? ": " + string.Join("; ", details) : ""));
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }
}

public static class SignatureService
{
    internal const string EcdsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    static SignatureService() => CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription), EcdsaSha256);

    /// <summary>The XML with an enveloped signature by the certificate's private key, the certificate in KeyInfo.</summary>
    public static string Sign(string xml, X509Certificate2 certificate)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        AsymmetricAlgorithm key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException("The KSeF certificate has no RSA or ECDSA private key.");
        var signed = new SignedXml(document) { SigningKey = key };
        signed.SignedInfo!.SignatureMethod = key is RSA ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256;
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signed.KeyInfo = keyInfo;
        signed.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signed.GetXml(), true));
        return document.OuterXml;
    }

    /// <summary>ECDSA-SHA256 for SignedXml (which knows only RSA and DSA), signature in IEEE P1363 form.</summary>
    public sealed class EcdsaSha256SignatureDescription : SignatureDescription
    {
        public EcdsaSha256SignatureDescription()
        {
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
        }

        public override HashAlgorithm CreateDigest() => SHA256.Create();
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) => new Formatter((ECDsa)key);
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Deformatter((ECDsa)key);

        private sealed class Formatter(ECDsa key) : AsymmetricSignatureFormatter
        {
            private ECDsa ecdsa = key;
            public override void SetKey(AsymmetricAlgorithm key) => ecdsa = (ECDsa)key;
            public override void SetHashAlgorithm(string strName) { }
            public override byte[] CreateSignature(byte[] rgbHash) => ecdsa.SignHash(rgbHash);
        }

        private sealed class Deformatter(ECDsa key) : AsymmetricSignatureDeformatter
        {
            private ECDsa ecdsa = key;
            public override void SetKey(AsymmetricAlgorithm key) => ecdsa = (ECDsa)key;
            public override void SetHashAlgorithm(string strName) { }
            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => ecdsa.VerifyHash(rgbHash, rgbSignature);
        }
    }
}
