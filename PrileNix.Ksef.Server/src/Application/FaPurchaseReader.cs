/*
 * Reads a KSeF purchase invoice from FA(2)/FA(3) XML text. Each public method parses the string
 * anew and matches elements by local name only, so any namespace is accepted. Read turns the
 * P_13_x/P_14_x totals of the Fa block into one cost line per VAT code, plus a due date and a
 * split-payment flag. ReadLines turns every FaWiersz into a numbered line, while Kind and
 * ReadSellerAddress pick out single header values. The methods share only two static lookup tables
 * and can be called in any order.
 */
using System.Globalization;
using System.Xml.Linq;
using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Ksef.Server.Application;

// =============================================================================
// Odczyt faktury zakupu z XML FA(2)/FA(3) (Fa, FaWiersz, Podmiot1).
// =============================================================================

public static class FaPurchaseReader
{
    // Rodzaj faktury z <RodzajFaktury>: VAT, KOREKTA, ZAL, ROZ, UPR.
    public static string? Kind(string xml)
    {
        // Takes the first RodzajFaktury at any depth; a missing element and a blank value both
        // yield null.
        var value = XDocument.Parse(xml)
            .Descendants().FirstOrDefault(e => e.Name.LocalName == "RodzajFaktury")?.Value.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    // Kwoty netto/VAT z pól P_13_x/P_14_x bloku <Fa>, grupowane per stawka;
    // brak jakiejkolwiek kwoty → błąd. Termin zapłaty z pierwszego <Termin>,
    // brak lub nieczytelny → null.
    public sealed record Result(List<CostLineRequest> Lines, DateOnly? DueDate, bool SplitPayment = false);

    /// <summary>
    /// Suffix of the P_13_/P_14_ field paired with the VAT code it is booked under; suffixes 8 and
    /// 11 share the code np, so their amounts are added into one line.
    /// </summary>
    private static readonly (string, string)[] Fields =
    {
        ("1", "23"), ("2", "8"), ("3", "5"), ("4", "4"),
        ("6_1", "0"), ("6_2", "0wdt"), ("6_3", "0ex"),
        ("7", "zw"), ("8", "np"), ("9", "np2"), ("10", "oo"),
        ("11", "np")
    };

    public static Result Read(string xml)
    {
        var fa = XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "Fa")
            ?? throw new DomainException("ksef_xml_invalid");
        // Looks only at direct children of Fa; a missing or unparsable field gives null, which the
        // sums below treat as 0, and invariant culture means the decimal separator is a dot.
        decimal? Amount(string name) => fa.Elements().FirstOrDefault(e => e.Name.LocalName == name) is { } e
            && decimal.TryParse(e.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

        var lines = new List<CostLineRequest>();
        // Example: P_13_1 = 100 and P_14_1 = 23 give a line with code 23, Net 100 and Vat 23,
        // while codes whose fields are all zero or absent give no line; Vat becomes null whenever
        // CostVat.HasVat is false for the code.
        foreach (var group in Fields.GroupBy(f => f.Item2))
        {
            var net = group.Sum(f => Amount($"P_13_{f.Item1}") ?? 0m);
            var vat = group.Sum(f => Amount($"P_14_{f.Item1}") ?? 0m);
            if (net != 0m || vat != 0m)
                lines.Add(new CostLineRequest
                {
                    VatCode = group.Key, Net = net, Vat = CostVat.HasVat(group.Key) ? vat : null
                });
        }
        if (lines.Count == 0) throw new DomainException("ksef_xml_invalid");

        // Termin is searched at any depth below Fa; a missing or unparsable value makes DueDate
        // null instead of failing.
        var due = fa.Descendants().FirstOrDefault(e => e.Name.LocalName == "Termin")?.Value;
        // P_18A (<Adnotacje>): "1" = metoda podzielonej płatności.
        var split = fa.Elements().FirstOrDefault(e => e.Name.LocalName == "Adnotacje")
            ?.Elements().FirstOrDefault(e => e.Name.LocalName == "P_18A")?.Value.Trim() == "1";
        return new Result(lines, DateOnly.TryParse(due, CultureInfo.InvariantCulture, out var d) ? d : null, split);
    }

    // FA(2)/FA(3) <FaWiersz>, pozycja po pozycji: P_7 nazwa, P_8A j.m.,
    // P_8B ilość, P_11 netto (P_11A brutto jako awaryjne), stawka P_12
    // (procentowa lub kod zwolnienia).
    private static readonly Dictionary<string, string> Rates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["0 KR"] = "0", ["0 WDT"] = "0wdt", ["0 EX"] = "0ex",
        ["zw"] = "zw", ["oo"] = "oo", ["np I"] = "np", ["np II"] = "np2", ["np"] = "np"
    };

    public static IReadOnlyList<IncomingInvoiceLine> ReadLines(string xml)
    {
        var doc = XDocument.Parse(xml);
        var lines = new List<IncomingInvoiceLine>();
        foreach (var row in doc.Descendants().Where(e => e.Name.LocalName == "FaWiersz"))
        {
            string? Text(string name)
                => row.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } v ? v : null;
            decimal? Amount(string name)
                => decimal.TryParse(Text(name), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

            var rateText = Text("P_12") ?? "23";
            // Known exemption texts match case-insensitively, a numeric P_12 is kept as written,
            // anything else falls back to np, and a missing P_12 counts as 23.
            var taxRate = Rates.GetValueOrDefault(rateText)
                ?? (decimal.TryParse(rateText, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? rateText : "np");
            // Non-numeric codes such as zw or 0wdt give a rate of 0, which is used only to derive
            // net from gross.
            var rate = decimal.TryParse(taxRate, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? r : 0m;

            var quantity = Amount("P_8B") ?? 1m;
            // Example: P_11A = 123 at rate 23 gives 123 / 1.23 = 100.00; with neither P_11 nor
            // P_11A the net is 0.
            var net = Amount("P_11")
                ?? (Amount("P_11A") is { } gross ? Math.Round(gross / (1 + rate / 100), 2, MidpointRounding.AwayFromZero) : 0m);
            // Without P_9A the unit price is net divided by quantity to four places, e.g. 100 / 3
            // = 33.3333; a zero quantity leaves it null.
            var price = Amount("P_9A") ?? (quantity != 0 ? Math.Round(net / quantity, 4, MidpointRounding.AwayFromZero) : null);

            // Line numbers start at 1 and follow document order; a missing P_7 becomes an empty
            // name.
            lines.Add(new IncomingInvoiceLine(
                lines.Count + 1, Text("P_7") ?? "", Text("Indeks"), Text("GTIN"), Text("CN"), Text("PKWiU"),
                Text("GTU"), Text("P_8A"), quantity, price, net, taxRate));
        }
        return lines;
    }

    // ==========================================================================
    // Adres podmiotu (Podmiot1 sprzedawcy w FA(2)/FA(3)): AdresL1/AdresL2.
    // Rozcięcie kodu i miasta tylko gdy tekst faktycznie ma postać
    // "00-000 Miasto"; inaczej miasto zostaje nierozdzielone (AdresL2 jako
    // surowy tekst).
    // ==========================================================================

    public static (string? Address, string? PostalCode, string? City) ReadSellerAddress(string xml)
    {
        // Uses the Adres of the first Podmiot1; if there is none, every returned part is null.
        var address = XDocument.Parse(xml).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Podmiot1")?
            .Elements().FirstOrDefault(e => e.Name.LocalName == "Adres");
        string? Part(string name) => address?.Elements().FirstOrDefault(e => e.Name.LocalName == name)
            ?.Value.Trim() is { Length: > 0 } value ? value : null;

        var line = Part("AdresL2");
        // Splits only text made of two digits, a hyphen, three digits, whitespace and the rest;
        // otherwise the whole AdresL2 is returned as the city with no postal code, and AdresL1 is
        // returned either way.
        var split = line == null ? null : System.Text.RegularExpressions.Regex.Match(line, @"^(\d{2}-\d{3})\s+(.+)$");
        return split is { Success: true }
            ? (Part("AdresL1"), split.Groups[1].Value, split.Groups[2].Value)
            : (Part("AdresL1"), null, line);
    }
}
