/*
 * Masks an invoice XML document before it is sent in test mode. Party identifiers become generated
 * NIP numbers with valid check digits, addresses become fixed test lines, and names, line
 * descriptions and the footer become a short masked prefix; goods and amounts stay as they are.
 * Apply walks the parsed tree and calls Cut, BuyerNip and Digits. BuyerNip and Digits key an HMAC
 * with Key, and Nip builds numbers with the same weights that IsValidNip checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Test: nie wysyłamy do KSeF danych klientów — NIP sprzedawcy zastępuje podany NIP testowy, NIP-y
/// i numery podatkowe nabywców zastępowane są wartościami wyliczonymi z prawdziwego numeru, adresy
/// adresem testowym, a nazwy, opisy i stopka skróconą zamaskowaną postacią.
/// </summary>
public static class KsefAnonymizer
{
    /// <summary>
    /// Random 32-byte HMAC key created once per process, so after a restart the same real NIP or
    /// account number yields a different replacement.
    /// </summary>
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);

    // Wagi cyfr kontrolnych NIP-u.
    private static readonly int[] Weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
    public const string TestAddressLine1 = "ul. Testowa 1";

    public const string TestAddressLine2 = "00-001 Warszawa";

    public static string Apply(string xml, string sellerNip)
    {
        var root = XDocument.Parse(xml).Root!;
        var ns = root.Name.Namespace;

        foreach (var subject in root.Elements().Where(e => e.Name.LocalName is "Podmiot1" or "Podmiot2" or "Podmiot3"))
        {
            // Podmiot1 is the seller and takes the caller's sellerNip as given; Podmiot2 and
            // Podmiot3 get BuyerNip values.
            var seller = subject.Name.LocalName == "Podmiot1";
            var identification = subject.Element(ns + "DaneIdentyfikacyjne");
            if (identification is not null)
            {
                foreach (var nip in identification.Elements(ns + "NIP"))
                    nip.Value = seller ? sellerNip : BuyerNip(nip.Value);
                foreach (var tax in identification.Elements().Where(e => e.Name.LocalName is "NrVatUE" or "NrID"))
                    tax.Value = BuyerNip(tax.Value);
                foreach (var name in identification.Elements(ns + "Nazwa"))
                    name.Value = Cut(name.Value);
            }

            foreach (var address in subject.Elements().Where(e => e.Name.LocalName is "Adres" or "AdresKoresp"))
            {
                address.Element(ns + "AdresL1")?.SetValue(TestAddressLine1);
                address.Element(ns + "AdresL2")?.SetValue(TestAddressLine2);
            }

            subject.Elements().Where(e => e.Name.LocalName is "DaneKontaktowe" or "NrKlienta" or "IDNabywcy" or "NrEORI").Remove();
        }

        // Towary i kwoty netto/VAT zostają bez zmian. Maskowane są: imię/firma (P_7), nr rachunku (NrRB),
        // opisy dodatkowe wierszy i stopka faktury (StopkaFaktury).
        foreach (var name in root.Descendants().Where(e => e.Name.LocalName is "P_7" or "P_7Z"))
            name.Value = Cut(name.Value);
        foreach (var account in root.Descendants(ns + "NrRB"))
            account.Value = Digits("account:" + account.Value, 26);
        foreach (var extra in root.Descendants(ns + "DodatkowyOpis").Where(d => d.Element(ns + "NrWiersza") is not null).Elements(ns + "Wartosc")
            .Concat(root.Descendants(ns + "StopkaFaktury")))
            extra.Value = Cut(extra.Value);
        root.Descendants().Where(e => e.Name.LocalName == "Rejestry"
            || (e.Name.LocalName == "DodatkowyOpis" && e.Element(ns + "NrWiersza") is null)).Remove();
        // This runs after the removals above, so a Stopka left with no child elements after
        // Rejestry is dropped is removed as well.
        root.Elements(ns + "Stopka").Where(s => !s.HasElements).Remove();

        // XElement.ToString never writes a declaration, so one is prepended; standalone is null,
        // so only version and encoding appear.
        return new XDeclaration("1.0", "UTF-8", null)!.ToString() + root.ToString(SaveOptions.DisableFormatting);
    }

    public static string Cut(string value)
    {
        var trimmed = value.Trim();
        // The first three characters are kept only when the trimmed text is longer than three:
        // "Hurtownia" becomes "Hur***", while "ABC" or an empty string becomes just "***".
        return (trimmed.Length > 3 ? trimmed[..3] : "") + "***";
    }

    /// <summary>
    /// Unlike BuyerNip, this hash has no random key, so the same real NIP maps to the same test NIP
    /// on every run.
    /// </summary>
    public static string SellerNip(string realNip) => Nip(SHA256.HashData(Encoding.UTF8.GetBytes("PrileNix.Ksef.TestSeller:" + realNip)), realNip);

    public static string BuyerNip(string realNip) => Nip(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes("nip:" + realNip)), realNip);

    public static bool IsValidNip(string? nip) => nip is { Length: 10 } && nip.All(char.IsAsciiDigit)
        && Weights.Select((weight, i) => (nip[i] - '0') * weight).Sum() % 11 == nip[9] - '0';

    private static string Nip(byte[] seed, string avoid)
    {
        // Each attempt hashes the seed with the attempt number appended. The first digit is 1 to 9
        // and the next eight are 0 to 9. Only a candidate that differs from avoid is returned.
        for (var attempt = 0; ; attempt++)
        {
            var hash = SHA256.HashData([..seed, (byte)attempt]);
            var nip = new char[10];
            nip[0] = (char)('1' + hash[0] % 9);
            for (var i = 1; i < 9; i++) nip[i] = (char)('0' + hash[i] % 10);
            var sum = 0;
            for (var i = 0; i < 9; i++) sum += (nip[i] - '0') * Weights[i];
            // A remainder of 10 has no check digit, so the attempt is skipped. For example, digits
            // 123456789 weigh 6+10+21+8+15+24+35+48+63 = 230, and 230 mod 11 = 10.
            if (sum % 11 == 10) continue;
            nip[9] = (char)('0' + sum % 11);
            var candidate = new string(nip);
            if (candidate != avoid) return candidate;
        }
    }

    private static string Digits(string seed, int length)
    {
        var hash = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(seed));
        // Each digit is one HMAC byte mod 10; the 32-byte hash covers all 26 account digits
        // without wrapping.
        return new string(Enumerable.Range(0, length).Select(i => (char)('0' + hash[i % hash.Length] % 10)).ToArray());
    }
}
