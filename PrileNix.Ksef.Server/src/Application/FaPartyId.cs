/*
 * Turns a free-form tax identifier into one of four FA(3) identification forms and writes the
 * matching XML elements. Of normalizes the text and then tries, in order, an EU VAT number, a
 * foreign number with a country code, and finally a Polish NIP. Elements emits exactly one form:
 * Nip takes precedence over EuNumber, which takes precedence over OtherNumber, and BrakID is
 * written when none of them is set.
 */
using System.Globalization;
using System.Xml.Linq;

namespace PrileNix.Ksef.Server.Application;

/// <summary>Identyfikator podmiotu w FA(3): NIP, numer VAT UE albo inny numer z kodem kraju; bez numeru — BrakID.</summary>
public sealed record FaPartyId(string Country, string? Nip = null, string? EuPrefix = null, string? EuNumber = null, string? OtherNumber = null)
{
    /// <summary>
    /// These are the prefixes accepted as EU VAT prefixes. GR input is rewritten to EL before the
    /// lookup, so GR itself is not in the list.
    /// </summary>
    private static readonly HashSet<string> EuPrefixes = new(StringComparer.Ordinal)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "EL", "ES", "FI", "FR", "HR", "HU", "IE", "IT", "LT", "LU",
        "LV", "MT", "NL", "PT", "RO", "SE", "SI", "SK", "XI",
    };

    /// <summary>
    /// Built once, on first use, from the region codes of all specific .NET cultures, keeping only
    /// codes of two uppercase ASCII letters.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Countries = new(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(c => new RegionInfo(c.Name).TwoLetterISORegionName)
        .Where(c => c.Length == 2 && c.All(char.IsAsciiLetterUpper))
        .ToHashSet(StringComparer.Ordinal));

    public static FaPartyId Of(string? taxId)
    {
        // Uppercases the input and keeps only ASCII letters and digits. For example, "nip
        // 123-456-32-18" becomes "NIP1234563218", and the strip below turns it into "1234563218".
        var value = new string((taxId ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (value.StartsWith("NIP", StringComparison.Ordinal))
            value = value[3..];

        if (value.Length > 3 && char.IsAsciiLetter(value[0]) && char.IsAsciiLetter(value[1]))
        {
            var number = value[2..];
            if (number.Any(char.IsAsciiDigit))
            {
                var prefix = value[..2] == "GR" ? "EL" : value[..2];
                if (EuPrefixes.Contains(prefix) && number.Length <= 12)
                {
                    var country = prefix switch
                    {
                        "EL" => "GR",
                        "XI" => "GB",
                        _ => prefix,
                    };
                    return new FaPartyId(country, null, prefix, number);
                }

                // PL and EU prefixes never reach OtherNumber. For example, "US12345" gives Country
                // US and OtherNumber 12345, but only if US is among Countries.
                if (prefix != "PL" && !EuPrefixes.Contains(prefix) && Countries.Value.Contains(prefix) && number.Length <= 50)
                    return new FaPartyId(prefix, OtherNumber: number);
            }
        }

        // PL-prefixed input also ends up here. Nip is kept only when the result has exactly ten
        // characters; otherwise it stays null and Elements writes BrakID.
        var digits = FaXmlBuilder.Digits(value);
        return new FaPartyId("PL", digits.Length == 10 ? digits : null);
    }

    public IEnumerable<XElement> Elements(XNamespace ns)
    {
        if (Nip is not null)
        {
            yield return new XElement(ns + "NIP", Nip);
        }
        else if (EuNumber is not null)
        {
            yield return new XElement(ns + "KodUE", EuPrefix);
            yield return new XElement(ns + "NrVatUE", EuNumber);
        }
        else if (OtherNumber is not null)
        {
            yield return new XElement(ns + "KodKraju", Country);
            yield return new XElement(ns + "NrID", OtherNumber);
        }
        else
        {
            yield return new XElement(ns + "BrakID", "1");
        }
    }
}
