/*
 * Checks that plugin packages, licence files and release folders are refused unless their envelope
 * bears a valid signature. PluginSignature.Verify gives its refusal as a message; LicenseFile and
 * ReleaseSignature give it as the Reason of a SignatureException. Forged builds a well-formed
 * envelope, so only the signature check can fail. Each test gets its own temporary folder, which
 * Dispose deletes with its contents.
 */
using System.Text;
using PrileNix.Licensing;

namespace PrileNix.Licensing.Tests;

public class SignatureTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("prilenix-sig-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // An envelope in the right format whose signature was not made with the publisher's key.
    private static string Forged(string format, string payloadJson) => new Signed(format,
        Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)),
        Convert.ToBase64String(new byte[64])).ToJson();

    [Fact]
    public void Unsigned_plugin_folder_is_refused()
    {
        File.WriteAllText(Path.Combine(_dir, "plugin.json"), "{}");
        // A manifest alone, with no signature file beside it, gives the unsigned message.
        Assert.Equal("The plugin package is not signed.", PluginSignature.Verify(_dir, "sales", PublisherKey.Bytes));
    }

    [Fact]
    public void Plugin_signature_not_made_by_the_publisher_is_refused()
    {
        File.WriteAllText(Path.Combine(_dir, PluginSignature.FileName),
            Forged(PluginSignature.Format, """{"pluginId":"sales","version":"1.0.0","files":{}}"""));
        Assert.Contains("(signature)", PluginSignature.Verify(_dir, "sales", PublisherKey.Bytes));
    }

    [Fact]
    public void Licence_of_another_format_or_forged_is_refused()
    {
        // An envelope in the plugin format is refused on its format even though its signature is
        // also bad, so the format is checked first; text that is not JSON fails the same way.
        Assert.Equal("format", Assert.Throws<SignatureException>(() =>
            LicenseFile.Read(Forged(PluginSignature.Format, "{}"), PublisherKey.Bytes)).Reason);
        // In the licence format the envelope passes the format check and falls on its signature.
        Assert.Equal("signature", Assert.Throws<SignatureException>(() =>
            LicenseFile.Read(Forged(LicenseFile.Format, "{}"), PublisherKey.Bytes)).Reason);
        Assert.Equal("format", Assert.Throws<SignatureException>(() =>
            LicenseFile.Read("not json", PublisherKey.Bytes)).Reason);
    }

    [Fact]
    public void Release_without_signature_or_forged_is_refused()
    {
        // An empty folder has no release signature file, hence unsigned.
        Assert.Equal("unsigned", Assert.Throws<SignatureException>(() =>
            ReleaseSignature.Verify(_dir, PublisherKey.Bytes)).Reason);
        File.WriteAllText(Path.Combine(_dir, ReleaseSignature.FileName), Forged(ReleaseSignature.Format, "{}"));
        Assert.Equal("signature", Assert.Throws<SignatureException>(() =>
            ReleaseSignature.Verify(_dir, PublisherKey.Bytes)).Reason);
        // ReadInstalled answers null for the forged file instead of throwing.
        Assert.Null(ReleaseSignature.ReadInstalled(_dir, PublisherKey.Bytes));
    }
}
