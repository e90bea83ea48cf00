/*
 * Turns an invoice XML document into a FaSale and decides whether the sale can be imported,
 * recording a refusal code and value when it cannot. Read takes per-rate totals from the Fa
 * element and checks invoice kind, currency, special procedures and that net plus VAT matches
 * P_15. Only after those checks does it call Lines, which parses each FaWiersz row through Line
 * and reconciles the rows against the totals, falling back to ByRates. Malformed XML or a missing
 * or unparsable P_1 date throws DomainException; unsupported content is returned as the refusal
 * instead.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

public static partial class FaSaleReader
{
	/// <summary>
	/// Maps each P_13_/P_14_ suffix to the rate code used on lines. The rate codes are all
	/// distinct, so the grouping in Read yields one entry per code.
	/// </summary>
	private static readonly (string Code, string Rate)[] Totals = [("1", "23"), ("2", "8"), ("3", "5"), ("4", "4"), ("6_1", "0"), ("6_2", "0wdt"), ("6_3", "0ex"), ("7", "zw"), ("8", "np"), ("9", "np2"), ("10", "oo")];

	/// <summary>
	/// Translates P_12 values that are not already rate codes, ignoring case. Line accepts other
	/// values only when they equal a rate code in Totals.
	/// </summary>
	private static readonly Dictionary<string, string> Rates = new(StringComparer.OrdinalIgnoreCase)
	{
		["0 KR"] = "0",
		["0 WDT"] = "0wdt",
		["0 EX"] = "0ex",
		["zw"] = "zw",
		["oo"] = "oo",
		["np I"] = "np",
		["np II"] = "np2",
		["np"] = "np"
	};

	private const string UnsupportedKind = "ksef_sale_kind";
	private const string UnsupportedProcedure = "ksef_sale_procedure";
	private const string AmountsDiffer = "ksef_sale_amounts";

	public static FaSale Read(string xml)
	{
		XElement root;
		try
		{
			root = XDocument.Parse(xml).Root ?? throw new DomainException("ksef_xml_invalid");
		}
		catch (XmlException)
		{
			throw new DomainException("ksef_xml_invalid");
		}

		var fa = Child(root, "Fa") ?? throw new DomainException("ksef_xml_invalid");
		var invoiceType = Text(fa, "RodzajFaktury") ?? "VAT";
		var currency = Text(fa, "KodWaluty") ?? "PLN";
		var gross = Number(fa, "P_15") ?? 0;
		// Rates with both net and VAT zero are dropped, so later checks and ByRates see only rates
		// in use.
		var present = Totals
			.GroupBy(t => t.Rate)
			.Select(g => (Code: g.Key, Net: g.Sum(t => Number(fa, "P_13_" + t.Code) ?? 0), Vat: g.Sum(t => Number(fa, "P_14_" + t.Code) ?? 0)))
			.Where(t => t.Net != 0 || t.Vat != 0)
			.ToList();
		var net = present.Sum(t => t.Net);
		var vat = present.Sum(t => t.Vat);
		// An unknown RodzajFaktury leaves kind null, which becomes the first refusal; the result
		// then carries the enum's default value.
		var kind = invoiceType switch
		{
			"VAT" or "ROZ" => (SalesDocumentType?)SalesDocumentType.Invoice,
			"ZAL" => SalesDocumentType.AdvanceInvoice,
			"KOR" or "KOR_ROZ" => SalesDocumentType.Correction,
			"KOR_ZAL" => SalesDocumentType.AdvanceCorrection,
			_ => null
		};
		(string Code, string Value)? refusal = null;
		IReadOnlyList<FaSaleLine> lines = Array.Empty<FaSaleLine>();
		// Only the first failing check is recorded, and lines stay empty when a refusal is set
		// before Lines runs.
		if (kind is null)
		{
			refusal = (UnsupportedKind, invoiceType);
		}
		else if (!string.Equals(currency, "PLN", StringComparison.OrdinalIgnoreCase))
		{
			refusal = ("ksef_sale_currency", currency);
		}
		else if (Procedure(fa) is { } procedure)
		{
			refusal = (UnsupportedProcedure, procedure);
		}
		else if (Math.Abs(net + vat - gross) > 0.01m)
		{
			refusal = (AmountsDiffer, Difference(net + vat, gross));
		}
		else
		{
			(lines, refusal) = Lines(fa, invoiceType, present, Corrected(fa).Number);
			// Reconciliation that yields no lines, such as no rows and no nonzero rate totals, is
			// still refused on amounts.
			if (refusal is null && lines.Count is 0)
			{
				refusal = (AmountsDiffer, "0");
			}
		}

		var payment = Child(fa, "Platnosc");
		var corrected = Corrected(fa);
		// P_1 is required even when a refusal is already set, so a missing date still throws.
		return new(invoiceType, kind.GetValueOrDefault(), Text(fa, "P_2") ?? "", Date(Text(fa, "P_1")) ?? throw new DomainException("ksef_xml_invalid"), currency.ToUpperInvariant(), Buyer(Child(root, "Podmiot2")), net, vat, gross, lines, DueDate(payment), Text(payment, "FormaPlatnosci"), Paid(payment, gross), Exemption(fa), corrected.Number, corrected.Ksef, Text(fa, "TypKorekty"), Text(fa, "PrzyczynaKorekty"), Text(Child(Child(fa, "WarunkiTransakcji"), "Zamowienia"), "NrZamowienia"), refusal)
		{
			SplitPayment = Text(Child(fa, "Adnotacje"), "P_18A") is "1"
		};
	}

	/// <summary>
	/// Returns rows adjusted so each rate's sums match the header totals, or a refusal. Advance
	/// invoices and documents without rows get one line per rate instead.
	/// </summary>
	private static (IReadOnlyList<FaSaleLine> Lines, (string Code, string Value)? Refusal) Lines(XElement fa, string kind, IReadOnlyList<(string Code, decimal Net, decimal Vat)> totals, string? correctedNumber)
	{
		var rows = Children(fa, "FaWiersz").ToList();
		var correction = kind.StartsWith("KOR", StringComparison.Ordinal);
		if (kind is "ZAL" or "KOR_ZAL" || rows.Count is 0)
			return (ByRates(totals, kind is "ZAL" ? "Zaliczka" : correction ? CorrectionName(correctedNumber) : "Sprzedaż"), null);
		var parsed = rows.Select((row, i) => Line(row, i + 1)).ToList();
		if (parsed.Any(static l => l is null))
			return ([], (UnsupportedProcedure, Text(rows[parsed.IndexOf(null)], "P_12")!));
		var lines = new List<FaSaleLine>();
		var all = parsed.OfType<FaSaleLine>().ToList();
		// Rates from both rows and totals are visited; a row rate missing from totals is compared
		// against zero.
		foreach (var code in all.Select(l => l.VatCode).Concat(totals.Select(t => t.Code)).Distinct())
		{
			var rowsForRate = all.Where(l => l.VatCode == code).ToList();
			var end = totals.FirstOrDefault(t => t.Code == code);
			// Tolerance grows with row count: three rows allow 0.05 of drift per rate.
			var cent = 0.02m + 0.01m * rowsForRate.Count;
			var net = end.Net - rowsForRate.Sum(l => l.Net);
			var vat = end.Vat - rowsForRate.Sum(l => l.Vat);
			if (Math.Abs(net) > cent || Math.Abs(vat) > cent)
			{
				// For ROZ, a header net at or below the row sum is treated as deducted advances:
				// rows totalling 1000 net against a header 600 add a line with quantity -1, unit
				// 400, net -400.
				if (kind is "ROZ" && net <= 0)
				{
					lines.AddRange(rowsForRate);
					lines.Add(new(0, AdvancesName(fa), null, null, null, null, null, null, -1, -net, Rate(code), code, net, vat, false));
					continue;
				}
				// Corrections that cannot be reconciled fall back to per-rate lines; other kinds
				// are refused with row gross against header gross.
				return correction
					? (ByRates(totals, CorrectionName(correctedNumber)), null)
					: ([], (AmountsDiffer, Difference(rowsForRate.Sum(l => l.Net + l.Vat), end.Net + end.Vat)));
			}
			// Within tolerance, a rate without rows gets a rounding line, otherwise the leftover
			// cents go to the row with the largest absolute net.
			if (rowsForRate.Count is 0)
				lines.Add(new(0, "Zaokrąglenie", null, null, null, null, null, null, 1, net, Rate(code), code, net, vat, false));
			else
			{
				var biggest = rowsForRate.MaxBy(l => Math.Abs(l.Net))!;
				lines.AddRange(rowsForRate.Select(l => ReferenceEquals(l, biggest) ? l with { Net = l.Net + net, Vat = l.Vat + vat } : l));
			}
		}
		// Parsed rows come first in document order, then synthetic lines, which all have number 0.
		return (lines.OrderBy(l => l.FromInvoice ? 0 : 1).ThenBy(l => l.Number).ToList(), null);
	}

	/// <summary>
	/// Returns null for an unknown P_12 or when P_12_XII is present; Lines turns that into a
	/// procedure refusal.
	/// </summary>
	private static FaSaleLine? Line(XElement row, int number)
	{
		var code = Text(row, "P_12") ?? "23";
		var vatCode = Rates.GetValueOrDefault(code) ?? (Totals.Any(t => t.Rate == code) ? code : null);
		if (vatCode is null || Text(row, "P_12_XII") is not null)
			return null;
		var rate = Rate(vatCode);
		var count = Number(row, "P_8B") ?? 1;
		// With only gross P_11A, net is backed out: 123.00 at rate 23 gives 100.00, and VAT below
		// is the remainder 23.00, so the pair still sums to gross.
		var net = Number(row, "P_11") ?? (Number(row, "P_11A") is { } value ? Round(value * 100 / (100 + rate)) : 0);
		// Falls back from P_9A to gross P_9B reduced the same way, then to net divided by
		// quantity; zero quantity keeps net as the unit price.
		var unit = Number(row, "P_9A") ?? (Number(row, "P_9B") is { } gross ? Round(gross * 100 / (100 + rate)) : count == 0 ? net : Round(net / count));
		var vat = Number(row, "P_11") is null && Number(row, "P_11A") is { } total ? total - net : Round(net * rate / 100);
		// StanPrzed 1 negates quantity, net and VAT, while the unit price stays positive.
		var sign = Text(row, "StanPrzed") == "1" ? -1 : 1;
		return new(number, Text(row, "P_7") ?? "—", Text(row, "Indeks"), Text(row, "GTIN"), Text(row, "GTU"), Text(row, "CN"), Text(row, "PKWiU"), Text(row, "P_8A"), sign * count, Math.Abs(unit), rate, vatCode, sign * net, sign * vat, true);
	}

	/// <summary>
	/// The sign goes on the quantity: a rate net of -50 gives quantity -1 and unit price 50.
	/// </summary>
	private static List<FaSaleLine> ByRates(IReadOnlyList<(string Code, decimal Net, decimal Vat)> totals, string name) =>
		totals.Select((t, i) => new FaSaleLine(i + 1, name, null, null, null, null, null, null, t.Net < 0 ? -1 : 1, Math.Abs(t.Net), Rate(t.Code), t.Code, t.Net, t.Vat, false)).ToList();

	private static string CorrectionName(string? number) => string.IsNullOrWhiteSpace(number) ? "Korekta" : "Korekta do " + number;

	private static string AdvancesName(XElement fa)
	{
		var numbers = Children(fa, "FakturaZaliczkowa").Select(a => Text(a, "NrFaZaliczkowej") ?? Text(a, "NrKSeFFaZaliczkowej")).OfType<string>().ToList();
		return numbers.Count is 0 ? "Rozliczenie zaliczek" : "Rozliczenie zaliczek: " + string.Join(", ", numbers);
	}

	/// <summary>
	/// Checked in this order; the first match is returned, and any non-null result becomes a
	/// refusal in Read.
	/// </summary>
	private static string? Procedure(XElement fa)
	{
		var a = Child(fa, "Adnotacje");
		if (Child(Child(a, "PMarzy"), "P_PMarzy") is not null || (Number(fa, "P_13_11") ?? 0) != 0)
			return "VAT marża";
		if ((Number(fa, "P_13_5") ?? 0) != 0)
			return "OSS";
		if (Text(a, "P_16") is not "1" && Child(Child(a, "NoweSrodkiTransportu"), "P_22") is null && Text(a, "P_23") is not "1")
			return null;
		return Text(a, "P_16") is "1" ? "metoda kasowa" : Child(Child(a, "NoweSrodkiTransportu"), "P_22") is not null ? "nowe środki transportu" : "procedura uproszczona";
	}

	private static FaSaleBuyer Buyer(XElement? party)
	{
		var id = Child(party, "DaneIdentyfikacyjne");
		// Falls back from NIP to KodUE followed by NrVatUE, then to NrID.
		var taxId = Text(id, "NIP") ?? (Text(id, "NrVatUE") is { } ue ? Text(id, "KodUE") + ue : null) ?? Text(id, "NrID");
		var address = Child(party, "Adres");
		var line1 = Text(address, "AdresL1");
		var line2 = Text(address, "AdresL2");
		// An AdresL2 such as 12-345 Town splits into postal code and town; otherwise the whole
		// line becomes the town.
		var postal = line2 is null ? null : PostalPattern().Match(line2);
		var contact = Child(party, "DaneKontaktowe");
		return new(Text(id, "Nazwa") ?? taxId ?? "—", taxId, line1, postal is { Success: true } ? postal.Groups[1].Value : null, postal is { Success: true } ? postal.Groups[2].Value : line2, string.Join("\n", new[] { line1, line2 }.OfType<string>()) is { Length: > 0 } streets ? streets : null, Text(contact, "Email"), Text(contact, "Telefon"));
	}

	private static (string? Number, string? Ksef) Corrected(XElement fa)
	{
		var list = Children(fa, "DaneFaKorygowanej").ToList();
		// Only a single DaneFaKorygowanej is used; none or several give no corrected number.
		return list is [{ } first] ? (Text(first, "NrFaKorygowanej"), Text(first, "NrKSeFFaKorygowanej")) : (null, null);
	}

	/// <summary>
	/// Takes the latest parseable Termin; null when none parse.
	/// </summary>
	private static DateOnly? DueDate(XElement? payment) =>
		Children(payment, "TerminPlatnosci")
		.Select(t => Date(Text(t, "Termin")))
		.OfType<DateOnly>()
		.OrderDescending()
		.Select(d => (DateOnly?)d)
		.FirstOrDefault();

	/// <summary>
	/// Zaplacono 1 or marker 2 count as the whole gross floored at zero, marker 1 sums partial
	/// payments, anything else is 0.
	/// </summary>
	private static decimal Paid(XElement? payment, decimal gross) =>
		Text(payment, "Zaplacono") is "1"
			? Math.Max(0, gross)
			: Text(payment, "ZnacznikZaplatyCzesciowej") switch
			{
				"2" => Math.Max(0, gross),
				"1" => Children(payment, "ZaplataCzesciowa").Sum(p => Number(p, "KwotaZaplatyCzesciowej") ?? 0),
				_ => 0
			};

	private static string? Exemption(XElement fa)
	{
		var e = Child(Child(fa, "Adnotacje"), "Zwolnienie");
		return Text(e, "P_19A") ?? Text(e, "P_19B") ?? Text(e, "P_19C");
	}

	/// <summary>
	/// Non-numeric codes such as zw give rate 0.
	/// </summary>
	private static decimal Rate(string code) => decimal.TryParse(code, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
	/// <summary>
	/// Midpoints round away from zero: 0.125 becomes 0.13 and -0.125 becomes -0.13.
	/// </summary>
	private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
	private static string Difference(decimal found, decimal expected) => string.Create(CultureInfo.InvariantCulture, $"{found:0.00} / {expected:0.00}");

	/// <summary>
	/// Matches by local name regardless of namespace, and a null parent yields null so lookups can
	/// chain.
	/// </summary>
	private static XElement? Child(XElement? parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
	private static IEnumerable<XElement> Children(XElement? parent, string name) => parent?.Elements().Where(e => e.Name.LocalName == name) ?? Array.Empty<XElement>();
	/// <summary>
	/// Trims the text and treats empty or whitespace-only values as absent.
	/// </summary>
	private static string? Text(XElement? parent, string name) => Child(parent, name)?.Value.Trim() is { Length: > 0 } value ? value : null;
	/// <summary>
	/// Uses invariant culture, so the decimal separator is a dot; unparsable text yields null.
	/// </summary>
	private static decimal? Number(XElement? parent, string name) => decimal.TryParse(Text(parent, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;
	private static DateOnly? Date(string? value) => DateOnly.TryParse(value, CultureInfo.InvariantCulture, out var date) ? date : null;

	/// <summary>
	/// Group 1 is two digits, a hyphen and three digits; group 2 is everything after the
	/// whitespace.
	/// </summary>
	[GeneratedRegex(@"^(\d{2}-\d{3})\s+(.+)$")]
	private static partial Regex PostalPattern();
}
