/*
 * Parses a KSeF invoice XML string and projects it onto a PrintDocument with header fields,
 * parties, a line table, a VAT summary by rate, totals, payment details and notes. Read does this
 * in one pass. It first moves a foreign-namespace Faktura onto Ns, then builds the document and
 * appends to its collections in a fixed order, which is the order they are printed in. Local
 * helpers parse dates and numbers invariantly, format them for the caller's culture, and fall back
 * to the raw text when parsing fails. Txt is the shared lookup, and Party turns each Podmiot
 * element into a PrintParty.
 */
using System.Globalization;
using System.Xml.Linq;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Ksef.Server.Application;
using Microsoft.Extensions.Localization;

namespace PrileNix.Ksef.Server.Printing;

// Wizualizacja FA(3) z pobranego z KSeF XML-a – projekcja na PrintDocument (to samo renderowanie co
// wystawiona faktura). Mapowanie elementów wg schematu FA(3), informacje z wizualizacji KSeF.
internal static class FaVisualization
{
    /// <summary>
    /// Every lookup below qualifies names with this namespace, so elements in any other namespace
    /// are invisible unless renamed onto it first.
    /// </summary>
    private static readonly XNamespace Ns = FaXmlBuilder.Ns;

    // pola P_13_x/P_14_x – tylko te wypełnione, w tej kolejności
    private static readonly string[] Fields =
        ["1", "2", "3", "4", "5", "6_1", "6_2", "6_3", "7", "8", "9", "10", "11"];

    // kody dodatkowej identyfikacji wiersza
    private static readonly string[] LineCodes =
        ["Indeks", "GTIN", "PKWiU", "CN", "PKOB", "GTU"];

    /// <summary>
    /// Reads only a direct child. It yields null when the parent is null, the child is missing or
    /// its text is empty, so callers can chain it on optional parents and treat "" like absence.
    /// </summary>
    internal static string? Txt(XElement? parent, string name) =>
        parent?.Element(Ns + name)?.Value is { Length: > 0 } v ? v : null;

    /// <summary>
    /// XDocument.Parse throws on malformed XML, and a missing root or Fa element raises
    /// DomainException "ksef_xml_invalid". The culture only shapes output; all input values are
    /// parsed with the invariant culture.
    /// </summary>
    public static PrintDocument Read(string xml, IStringLocalizer L, CultureInfo culture)
    {
        // Built once its title, number and VAT summary headings are read (those are init-only).
        PrintDocument print = null!;

        var fa = XDocument.Parse(xml).Root
            ?? throw new DomainException("ksef_xml_invalid", []);

        // dokument spoza przestrzeni FA(3) (np. FA(1)/FA(2)) – pozostałe gałęzie filtrują po Ns
        if (fa.Name.LocalName == "Faktura" && fa.Name.Namespace != Ns)
        {
            // Renames the root and each descendant sharing its original namespace, so the
            // Ns-qualified lookups below also read an older-schema document. Elements in other
            // namespaces keep theirs.
            var earlier = fa.Name.Namespace;
            foreach (var e in fa.DescendantsAndSelf().Where(e => e.Name.Namespace == earlier))
                e.Name = Ns + e.Name.LocalName;
        }

        // Fa holds the invoice body, while the parties and Stopka are read from the root instead.
        var f = fa.Element(Ns + "Fa")
            ?? throw new DomainException("ksef_xml_invalid", []);

        // A yyyy-MM-dd value is rendered in the culture's short date pattern. Any other text, such
        // as a date-time, is returned unchanged, and null becomes "", which Field then skips.
        string Date(string? value)
        {
            // XSD-owe daty XML są niezależne od lokalizacji – nie przepuszczać formatem ogólnym
            return DateOnly.TryParseExact(value, "yyyy-MM-dd",
                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString("d", culture)
                : value ?? "";
        }

        string Money(string? value)
        {
            // For example, "1234.5" prints as "1,234.50" under en-US. NumberStyles.Number accepts
            // a sign, group separators and a decimal point, but not an exponent.
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                ? d.ToString("N2", culture)
                : value ?? "";
        }

        string Qty(string? value)
        {
            // "0.######" keeps up to six decimals and drops trailing zeros, so "2.500" prints as
            // "2.5" and "3.000000" as "3".
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                ? d.ToString("0.######", culture)
                : value ?? "";
        }

        // This captures print, so it must only run after the assignment below. Null or empty
        // values add nothing, which keeps optional elements from producing blank lines.
        void Field(string label, string? value)
        {
            if (value is { Length: > 0 })
                print.Fields.Add(new PrintField(L[label], value));
        }

        // A missing kind or currency falls back to VAT and PLN. The kind picks the title through
        // the key "Fa.Kind." plus its code.
        var rodzaj = Txt(f, "RodzajFaktury") ?? "VAT";
        var waluta = Txt(f, "KodWaluty") ?? "PLN";

        // Every later step only appends to this object's collections.
        print = new PrintDocument
        {
            Title = L["Fa.Kind." + rodzaj],
            Number = Txt(f, "P_2"),
            VatSummaryTitle = L["Fa.Podsumowanie"],
            VatSummaryHeader = new PrintVatRow(L["Fa.P_12"], L["Fa.P_13"], L["Fa.P_14"], ""),
        };

        Field("Fa.P_1", Date(Txt(f, "P_1")));
        Field("Fa.P_1M", Txt(f, "P_1M"));
        Field("Fa.P_6", Txt(f, "P_6") is { } p6 ? Date(p6) : null);
        // The period line is built even when one end is missing, because the joined text always
        // contains the dash.
        if (f.Element(Ns + "OkresFa") is { } okres)
            Field("Fa.OkresFa", Date(Txt(okres, "P_6_Od")) + " – " + Date(Txt(okres, "P_6_Do")));

        // The currency is never empty, so it is always shown. The exchange rates are deduplicated
        // by raw text before formatting, and "0.0000##" prints four to six decimals, e.g. "4.3"
        // becomes "4.3000". With no rates the join is empty and the field is skipped.
        Field("Fa.KodWaluty", waluta);
        // kursy walut z wierszy oraz KursWalutyZ
        Field("Fa.KursWaluty", string.Join(", ", f.Elements(Ns + "FaWiersz")
            .Select(l => Txt(l, "KursWaluty")).Append(Txt(f, "KursWalutyZ"))
            .OfType<string>().Distinct().Select(r =>
                decimal.TryParse(r, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                    ? d.ToString("0.0000##", culture)
                    : r)));

        Field("Fa.PrzyczynaKorekty", Txt(f, "PrzyczynaKorekty"));
        // The correction type is shown through its localized key, not as the raw code.
        Field("Fa.TypKorekty", Txt(f, "TypKorekty") is { } tk ? L["Fa.TypKorekty." + tk].Value : null);
        // Each corrected invoice adds its own group of three fields, so several of them repeat the
        // labels.
        foreach (var dp in f.Elements(Ns + "DaneFaKorygowanej"))
        {
            Field("Fa.NrFaKorygowanej", Txt(dp, "NrFaKorygowanej"));
            Field("Fa.DataWystFaKorygowanej", Date(Txt(dp, "DataWystFaKorygowanej")));
            Field("Fa.NrKSeFFaKorygowanej", Txt(dp, "NrKSeFFaKorygowanej"));
        }
        // For each advance invoice, the KSeF number is preferred over the ordinary number.
        foreach (var zal in f.Elements(Ns + "FakturaZaliczkowa"))
            Field("Fa.FakturaZaliczkowa",
                Txt(zal, "NrKSeFFaZaliczkowej") ?? Txt(zal, "NrFaZaliczkowej"));
        // Only the first WarunkiTransakcji and its first Zamowienia element are read.
        Field("Fa.NrZamowienia",
            Txt(f.Element(Ns + "WarunkiTransakcji")?.Element(Ns + "Zamowienia"), "NrZamowienia"));

        // wiersze właściwe (FaWiersz/NrWierszaFa); gdy ich brak – wiersze zamówienia
        // (Zamowienie/ZamowienieWiersz/NrWierszaZam)
        var rowNumbers = (f.Element(Ns + "FaWiersz") is { } ? f.Elements(Ns + "FaWiersz").Select(l => Txt(l, "NrWierszaFa"))
            : f.Elements(Ns + "Zamowienie").Elements(Ns + "ZamowienieWiersz").Select(l => Txt(l, "NrWierszaZam")))
            .OfType<string>().ToHashSet();
        // Entries whose NrWiersza matches an existing row go under that number, and all others go
        // under "". For example, with rows 1 and 2, an entry for row 3 or one without NrWiersza
        // becomes a header field. Rows come from FaWiersz if any exist, otherwise from order
        // lines.
        var extras = f.Elements(Ns + "DodatkowyOpis")
            .ToLookup(e => Txt(e, "NrWiersza") is { } nr && rowNumbers.Contains(nr) ? nr : "");
        // wiersz "" – globalny, do pól nagłówka; numerowany – do nazwy w wierszu tabeli
        foreach (var kv in extras[""])
        {
            // Entries without Klucz are dropped, and a missing Wartosc prints as an empty value.
            // The key is shown raw, not localized.
            var key = Txt(kv, "Klucz");
            if (key is null)
                continue;
            print.Fields.Add(new PrintField(key, Txt(kv, "Wartosc") ?? ""));
        }

        // Seller and buyer are added even when absent, in which case Party returns an empty name,
        // no lines and no id.
        print.Parties.Add(Party(fa.Element(Ns + "Podmiot1"), L["Fa.Podmiot1"], L));
        print.Parties.Add(Party(fa.Element(Ns + "Podmiot2"), L["Fa.Podmiot2"], L));
        foreach (var p3 in fa.Elements(Ns + "Podmiot3"))
        {
            // The role is the localized Rola code if present, otherwise the free-text OpisRoli,
            // otherwise a generic label.
            var role = Txt(p3, "Rola") is { } rola ? L["Fa.Rola." + rola].Value
                : Txt(p3, "OpisRoli") ?? L["Fa.Podmiot3"].Value;
            print.Parties.Add(Party(p3, role, L));
        }

        // For a numbered row, the row's extras are grouped by Klucz and printed below the name,
        // one group per line as "Key: v1 v2" or just the values when Klucz is missing. For
        // example, "Pen" with Color=Blue and Color=Red gives "Pen\nColor: Blue Red".
        string Name(string name, string? row) =>
            row is { Length: > 0 } r
                ? string.Join("\n", extras[r].GroupBy(kv => Txt(kv, "Klucz") ?? "", kv => Txt(kv, "Wartosc") ?? "")
                    .Select(g => (g.Key.Length > 0 ? g.Key + ": " : "") + string.Join(" ", g))
                    .Prepend(name))
                : name;

        // P_12 – liczba jako procent, pozostałe kody stawek przez tłumaczenie
        string Rate(string? p12) => p12 is null ? "" :
            decimal.TryParse(p12, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                ? d.ToString("0.##", culture) + "%"
                : L["Fa.P_12." + p12.Replace(' ', '_')];

        // Present codes are joined in LineCodes order. GTU prints bare, Indeks gets a localized
        // label, and the rest are prefixed by their element name, e.g. "GTIN" followed by the
        // value.
        string Codes(XElement line) =>
            string.Join(" ", LineCodes.Select(c =>
                    Txt(line, c) is not { } val ? null :
                    c == "GTU" ? val : (c == "Indeks" ? L["Fa.Indeks"].Value : c) + " " + val)
                .Where(c => c is not null));

        // ── wiersze tabeli ───────────
        var fwi = f.Elements(Ns + "FaWiersz").ToList();
        // ceny brutto (P_9B/P_11A) w którymkolwiek wierszu – kolumny brutto
        var priceGrossMode = fwi.Any(l => l.Element(Ns + "P_9B") is not null || l.Element(Ns + "P_11A") is not null);

        // FaWiersz takes precedence, and order lines are used only when no FaWiersz exists. With
        // neither, the document has no table.
        if (fwi.Count > 0)
        {
            bool HasCodes(XElement l) => Codes(l).Length > 0;
            // The codes and discount columns are added only if at least one row needs them.
            var anyCodes = fwi.Any(HasCodes);
            var anyDiscount = fwi.Any(l => l.Element(Ns + "P_10") is not null);

            print.Columns.Add(new PrintColumn("no", L["Fa.NrWierszaFa"], PrintAlign.Right, 0.4f));
            print.Columns.Add(new PrintColumn("name", L["Fa.P_7"], PrintAlign.Left, 3.2f));
            if (anyCodes) print.Columns.Add(new PrintColumn("codes", L["Fa.Kody"], PrintAlign.Left, 0.9f));
            print.Columns.Add(new PrintColumn("unit", L["Fa.P_8A"], PrintAlign.Left, 0.6f));
            print.Columns.Add(new PrintColumn("qty", L["Fa.P_8B"], PrintAlign.Right, 0.7f));
            // One gross price anywhere switches the whole table to the gross columns, and rows
            // without P_9B/P_11A then show "" there.
            print.Columns.Add(new PrintColumn("price", L[priceGrossMode ? "Fa.P_9B" : "Fa.P_9A"], PrintAlign.Right, 1.0f));
            if (anyDiscount) print.Columns.Add(new PrintColumn("discount", L["Fa.P_10"], PrintAlign.Right, 0.8f));
            print.Columns.Add(new PrintColumn("value", L[priceGrossMode ? "Fa.P_11A" : "Fa.P_11"], PrintAlign.Right, 1.0f));
            print.Columns.Add(new PrintColumn("rate", L["Fa.P_12"], PrintAlign.Right, 0.6f));

            // Rate prints a numeric P_12 as a percent, so "23" becomes "23%". Any other code has
            // spaces replaced by underscores and is looked up under "Fa.P_12.".
            foreach (var l in fwi)
            {
                var name = Txt(l, "P_7") ?? "";
                // StanPrzed – wiersz sprzed korekty
                if (l.Element(Ns + "StanPrzed") is not null)
                    name += " (" + L["Fa.StanPrzed"].Value + ")";

                // Each key matches a column key. NrWierszaFa also selects which numbered extras
                // Name appends.
                print.Rows.Add(new Dictionary<string, string>
                {
                    ["no"] = Txt(l, "NrWierszaFa") ?? "",
                    ["name"] = Name(name, row: Txt(l, "NrWierszaFa") ?? ""),
                    ["codes"] = Codes(l),
                    ["discount"] = Money(Txt(l, "P_10")),
                    ["unit"] = Txt(l, "P_8A") ?? "",
                    ["qty"] = Qty(Txt(l, "P_8B")),
                    ["price"] = Money(Txt(l, priceGrossMode ? "P_9B" : "P_9A")),
                    ["value"] = Money(Txt(l, priceGrossMode ? "P_11A" : "P_11")),
                    ["rate"] = Rate(Txt(l, "P_12")),
                });
            }
        }
        else if (f.Element(Ns + "Zamowienie") is { } zamowienie)
        {
            // brak FaWiersz: wiersze z sekcji Zamowienie (ZamowienieWiersz)
            print.Columns.Add(new PrintColumn("no", L["Fa.NrWierszaFa"], PrintAlign.Right, 0.4f));
            // Order lines get a separate VAT amount column and neither codes nor discount.
            print.Columns.Add(new PrintColumn("name", L["Fa.P_7Z"], PrintAlign.Left, 3.2f));
            print.Columns.Add(new PrintColumn("unit", L["Fa.P_8A"], PrintAlign.Left, 0.6f));
            print.Columns.Add(new PrintColumn("qty", L["Fa.P_8B"], PrintAlign.Right, 0.7f));
            print.Columns.Add(new PrintColumn("price", L["Fa.P_9A"], PrintAlign.Right, 1.0f));
            print.Columns.Add(new PrintColumn("value", L["Fa.P_11NettoZ"], PrintAlign.Right, 1.0f));
            print.Columns.Add(new PrintColumn("vat", L["Fa.P_11VatZ"], PrintAlign.Right, 1.0f));
            print.Columns.Add(new PrintColumn("rate", L["Fa.P_12"], PrintAlign.Right, 0.6f));

            foreach (var l in zamowienie.Elements(Ns + "ZamowienieWiersz"))
            {
                print.Rows.Add(new Dictionary<string, string>
                {
                    ["no"] = Txt(l, "NrWierszaZam") ?? "",
                    ["name"] = Name(Txt(l, "P_7Z") ?? "", row: Txt(l, "NrWierszaZam") ?? ""),
                    ["unit"] = Txt(l, "P_8AZ") ?? "",
                    ["qty"] = Qty(Txt(l, "P_8BZ")),
                    ["price"] = Money(Txt(l, "P_9AZ")),
                    ["value"] = Money(Txt(l, "P_11NettoZ")),
                    ["vat"] = Money(Txt(l, "P_11VatZ")),
                    ["rate"] = Rate(Txt(l, "P_12Z")),
                });
            }

            // Because it is appended after the rows are read, this field comes last among the
            // header fields.
            Field("Fa.WartoscZamowienia", Money(Txt(zamowienie, "WartoscZamowienia")));
        }

        // ── podsumowanie stawek – wszystkie wypełnione ─
        foreach (var k in Fields)
        {
            // Only the filled P_13_x elements produce summary rows, in Fields order. For example,
            // P_13_1 and P_13_6_1 give two rows, and a missing P_14_x leaves the VAT cell blank.
            if (Txt(f, "P_13_" + k) is not { } net)
                continue;

            print.VatSummary.Add(new PrintVatRow(
                L["Fa.Stawka." + k],
                Money(net),
                Txt(f, "P_14_" + k) is { } vat ? Money(vat) : "",
                ""));
        }
        // This matches direct Fa children by local name only, such as P_14_1W, and counts
        // unparseable values as 0. The sum is always labelled PLN, whatever the invoice currency.
        var wtotal = f.Elements().Where(e => e.Name.LocalName.StartsWith("P_14_", StringComparison.Ordinal)
                                             && e.Name.LocalName.EndsWith('W'))
            .Select(e => decimal.TryParse(e.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m)
            .ToList();
        if (wtotal.Count > 0)
            print.Totals.Add(new PrintField(L["Fa.P_14W"], wtotal.Sum().ToString("N2", culture) + " PLN"));

        // The gross total is added unconditionally, in the invoice currency.
        print.Totals.Add(new PrintField(L["Fa.P_15"], Money(Txt(f, "P_15")) + " " + waluta));

        // zapłaty częściowe; przy <a:ZnacznikZaplatyCzesciowej>=1 i braku <a:DoZaplaty> –
        // wyliczenie pozostałej kwoty z <a:KwotaZaplatyCzesciowej>
        var platnosc = f.Element(Ns + "Platnosc");
        // This is read once because both the remaining-amount calculation and the payment footer
        // use it.
        var partialMark = Txt(platnosc, "ZnacznikZaplatyCzesciowej");
        var partials = platnosc?.Elements(Ns + "ZaplataCzesciowa").ToList() ?? [];
        foreach (var p in partials)
        {
            var form = Txt(p, "FormaPlatnosci") is { } pf ? L["Fa.FormaPlatnosci." + pf].Value
                : Txt(p, "OpisPlatnosci");
            // The payment date is passed as the localized label's format argument, and a payment
            // form, if any, is appended in parentheses.
            var label = L["Fa.ZaplataCzesciowa", Date(Txt(p, "DataZaplatyCzesciowej"))].Value
                        + (form is null ? "" : " (" + form + ")");
            // Partial payments are shown as deductions with the Unicode minus sign.
            print.Totals.Add(new PrintField(label,
                "−" + Money(Txt(p, "KwotaZaplatyCzesciowej")) + " " + waluta));
        }

        var rozliczenie = f.Element(Ns + "Rozliczenie");
        // This needs the marker "1", at least one partial payment, no DoZaplaty and a parseable
        // P_15. For example, P_15 1000 with payments 300 and 200 gives 500.00. Unparseable
        // payments count as 0.
        if (partialMark == "1" && partials.Count > 0 && Txt(rozliczenie, "DoZaplaty") is null
            && decimal.TryParse(Txt(f, "P_15"), NumberStyles.Number, CultureInfo.InvariantCulture, out var due))
        {
            var paid = partials.Sum(p =>
                decimal.TryParse(Txt(p, "KwotaZaplatyCzesciowej"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m);
            print.Totals.Add(new PrintField(L["Fa.PozostaloDoZaplaty"],
                (due - paid).ToString("N2", culture) + " " + waluta));
        }

        if (rozliczenie is not null)
        {
            // Charges print with "+" and deductions with "−". Each uses its Powod, or a generic
            // label when Powod is missing.
            foreach (var (group, sign) in new[] { ("Obciazenia", "+"), ("Odliczenia", "−") })
            {
                foreach (var elem in rozliczenie.Elements(Ns + group))
                    print.Totals.Add(new PrintField(
                        Txt(elem, "Powod") ?? L["Fa." + group].Value,
                        sign + Money(Txt(elem, "Kwota")) + " " + waluta));
            }
            // These amounts print only when present, in the invoice currency.
            foreach (var tag in new[] { "DoZaplaty", "DoRozliczenia" })
            {
                if (Txt(rozliczenie, tag) is { } v)
                    print.Totals.Add(new PrintField(L["Fa." + tag], Money(v) + " " + waluta));
            }
        }

        // The annotations are collected first and the footer texts after them; both are joined
        // into one block at the end.
        var notes = new List<string>();

        if (f.Element(Ns + "Adnotacje") is { } adn)
        {
            // Only the value "1" adds the flag's localized text, and any other value is ignored.
            foreach (var flag in new[] { "P_16", "P_17", "P_18", "P_18A", "P_23" })
                if (Txt(adn, flag) == "1")
                    notes.Add(L["Fa." + flag]);
            // The exemption basis is the first present of P_19A, P_19B and P_19C.
            if (adn.Element(Ns + "Zwolnienie") is { } zw && Txt(zw, "P_19") == "1")
                notes.Add($"{L["Fa.P_19"]}: {Txt(zw, "P_19A") ?? Txt(zw, "P_19B") ?? Txt(zw, "P_19C")}");
            if (adn.Element(Ns + "PMarzy") is { } mg && Txt(mg, "P_PMarzy") == "1")
                notes.Add(L["Fa.P_PMarzy"]);
        }

        // informacja o płatności i uwagi (stopka wizualizacji KSeF)
        if (platnosc is not null)
        {
            // <a:Zaplacono>: 1 = zapłacono; w przeciwnym razie znacznik zapłaty częściowej (1 lub 2)
            if (Txt(platnosc, "Zaplacono") == "1")
                print.Payment.Add(new PrintField(L["Fa.Zaplacono"], Date(Txt(platnosc, "DataZaplaty"))));
            else if (partialMark == "1" || partialMark == "2")
                print.Payment.Add(new PrintField(
                    L["Fa.ZnacznikZaplatyCzesciowej"], L["Fa.ZnacznikZaplatyCzesciowej." + partialMark]));
            // Each payment term with a Termin adds its own line.
            foreach (var t in platnosc.Elements(Ns + "TerminPlatnosci"))
            {
                if (Txt(t, "Termin") is { } termin)
                    print.Payment.Add(new PrintField(L["Fa.TerminPlatnosci"], Date(termin)));
            }
            // A payment-form code is localized and wins over the free-text description.
            string? formaCode = Txt(platnosc, "FormaPlatnosci");
            if (formaCode is not null)
                print.Payment.Add(new PrintField(L["Fa.FormaPlatnosci"], L["Fa.FormaPlatnosci." + formaCode]));
            else if (Txt(platnosc, "OpisPlatnosci") is { } opis)
                print.Payment.Add(new PrintField(L["Fa.FormaPlatnosci"], opis));
            foreach (var rb in platnosc.Elements(Ns + "RachunekBankowy"))
            {
                // The bank name, when present, follows the account number in parentheses.
                var bank = Txt(rb, "NrRB") ?? "";
                if (Txt(rb, "NazwaBanku") is { } nb)
                    bank += " (" + nb + ")";
                print.Payment.Add(new PrintField(L["Fa.RachunekBankowy"], bank));
            }
        }

        if (fa.Element(Ns + "Stopka") is { } stopka)
        {
            // The footer comes from the root, not from Fa, and its empty texts are skipped.
            notes.AddRange(stopka.Elements(Ns + "Informacje")
                .Select(inf => Txt(inf, "StopkaFaktury")).OfType<string>());
            // Register numbers print as the tag followed by the value, in the order KRS, REGON,
            // BDO.
            if (stopka.Element(Ns + "Rejestry") is { } rej)
                foreach (var r in new[] { "KRS", "REGON", "BDO" })
                    if (Txt(rej, r) is { } v)
                        notes.Add(r + ": " + v);
        }

        // The notes are null rather than empty when nothing was collected.
        print.Notes = notes.Count > 0 ? string.Join("\n", notes) : null;

        return print;
    }

    /// <summary>
    /// The address lines come first, then a non-PL country code, then each contact's email and
    /// phone. The identifier follows the preference NIP, NrVatUE, NrID, then the BrakID marker,
    /// else null.
    /// </summary>
    private static PrintParty Party(XElement? party, string role, IStringLocalizer L)
    {
        var di = party?.Element(Ns + "DaneIdentyfikacyjne");
        var adres = party?.Element(Ns + "Adres");
        var lines = new List<string>();

        if (Txt(adres, "AdresL1") is { } a1) lines.Add(a1);
        if (Txt(adres, "AdresL2") is { } a2) lines.Add(a2);
        if (Txt(adres, "KodKraju") is { } kr && kr != "PL") lines.Add(kr);

        foreach (var kontakt in party?.Elements(Ns + "DaneKontaktowe")
                     ?? Enumerable.Empty<XElement>())
        {
            foreach (var c in new[] { Txt(kontakt, "Email"), Txt(kontakt, "Telefon") })
                if (c is not null) lines.Add(c);
        }

        string? id;
        if (Txt(di, "NIP") is { } nip)
            id = $"{L["Fa.NIP"]}: {Txt(party, "PrefiksPodatnika")}{nip}";
        else if (Txt(di, "NrVatUE") is { } ue)
            id = $"{L["Fa.NrVatUE"]}: {Txt(di, "KodUE")}{ue}";
        else if (Txt(di, "NrID") is { } ne)
            id = $"{L["Fa.NrID"]}: {Txt(di, "KodKraju")} {ne}";
        else
            id = Txt(di, "BrakID") == "1" ? L["Fa.BrakID"].Value : null;

        // A party without a name gets "" rather than null.
        return new PrintParty(role, Txt(di, "Nazwa") ?? "", lines, id);
    }
}
