using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PrileNix.Fiscal.Contracts;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>
/// A Posnet fiscal printer driver. Each device is driven over its own TCP connection, one command at a
/// time: these printers answer one command per request.
/// </summary>
public sealed partial class PosnetDriver : IFiscalDriver
{
    /// <summary>A line name is truncated to the driver's limit before it is sent.</summary>
    public const int MaxLineName = 80;

    /// <summary>The driver's own name for a receipt discount, written in Polish as the receipt prints.</summary>
    public const string DiscountName = "Rabat";

    /// <summary>
    /// The form number used for every non-fiscal printout.
    /// </summary>
    private const string SuperForm = "200";

    /// <summary>The header a non-fiscal form is printed under.</summary>
    private const string NonFiscalHeader = "84";

    /// <summary>The characters one line of a printed form holds.</summary>
    public const int FormWidth = 40;

    /// <summary>
    /// The most a QR code may carry, in bytes before hex encoding.
    /// </summary>
    private const int MaxQrBytes = 2000;

    public string Name => "posnet";

    /// <summary>
    /// How long one instruction may take. Printing a receipt and cutting it is the slowest of them; a
    /// mechanism that answers later than this is treated as absent rather than left to block the
    /// sales point behind it.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Static, so every driver instance shares one gate per device; an entry stays for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();

    public Task<FiscalPrinterStatusDto> StatusAsync(FiscalEndpoint printer, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            var device = await connection.SendAsync("sdev", null, cancellationToken);
            var mechanism = await connection.SendAsync("sprn", null, cancellationToken);
            var vat = await connection.SendAsync("vatget", null, cancellationToken);
            var counters = await connection.SendAsync("scnt", null, cancellationToken);

            // Always seven entries, one per letter a to g in order. A missing value or one above
            // 100 becomes null, while 100 itself is kept.
            var rates = "abcdefg"
                .Select(letter => PosnetProtocol.ParseNumber(vat.Get($"v{letter}")) is { } rate && rate <= 100
                    ? rate
                    : (decimal?)null)
                .ToList();

            // A mechanism that reports no pr at all counts as ready, so models without that field
            // are not flagged.
            var okay = device.Get("ds") == "0" && mechanism.Get("pr") is null or "0";
            var problem = okay ? null : $"ds={device.Get("ds")}, pr={mechanism.Get("pr")}";

            return new FiscalPrinterStatusDto(
                Ready: okay,
                Message: problem,
                VatRates: rates,
                LastReceiptNumber: long.TryParse(counters.Get("bt"), out var counter) ? counter : null);
        }, cancellationToken);

    public Task<long> ReceiptCounterAsync(FiscalEndpoint printer, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection => Counter(await connection.SendAsync("scnt", null, cancellationToken)),
            cancellationToken);

    public Task<FiscalPrintResult> PrintReceiptAsync(FiscalEndpoint printer, FiscalReceipt receipt,
        CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            await connection.SendAsync("trinit", new[] { ("bm", "0") }, cancellationToken);

            try
            {
                foreach (var line in receipt.Lines)
                {
                    var name = line.Name.Trim();
                    var lineParameters = new List<(string, string)>(5)
                    {
                        ("na", name.Length <= MaxLineName ? name : name[..MaxLineName]),
                        ("vt", line.Vat.ToString(CultureInfo.InvariantCulture)),
                        ("pr", PosnetProtocol.Amount(line.Price)),
                        ("il", PosnetProtocol.Number(line.Quantity)),
                        // The line's value before its discount.
                        ("wa", PosnetProtocol.Amount(line.Total + line.Discount)),
                    };

                    // A zero or negative discount sends no rw or rn at all, so the line prints at
                    // its plain value.
                    if (line.Discount > 0)
                    {
                        lineParameters.Add(("rw", PosnetProtocol.Amount(line.Discount)));
                        lineParameters.Add(("rn", DiscountName));
                    }

                    await connection.SendAsync("trline", lineParameters, cancellationToken);
                }

                // Advances follow every sale line and always print under the fixed name ZALICZKA.
                foreach (var advance in receipt.Advances)
                    await connection.SendAsync("tradvance", new[]
                    {
                        ("na", "ZALICZKA"),
                        ("vt", advance.Vat.ToString(CultureInfo.InvariantCulture)),
                        ("pr", PosnetProtocol.Amount(advance.Amount)),
                        ("wa", PosnetProtocol.Amount(advance.Base)),
                    }, cancellationToken);

                // A whitespace-only tax number is skipped; the number is sent after all lines and
                // advances and before payment.
                if (!string.IsNullOrWhiteSpace(receipt.BuyerTaxId))
                    await connection.SendAsync("trnipset", new[] { ("ni", receipt.BuyerTaxId.Trim()) }, cancellationToken);

                // Formatted once, so the payment and the closing trend always carry the same
                // total.
                var total = PosnetProtocol.Amount(receipt.Total);

                // A zero payment is rejected, so only a non-empty one is issued here.
                if (receipt.Total > 0)
                    await connection.SendAsync("trpayment", new[]
                    {
                        ("ty", receipt.PaymentType.ToString(CultureInfo.InvariantCulture)),
                        ("wa", total),
                        ("re", "0"),
                    }, cancellationToken);

                await connection.SendAsync("trend", new[] { ("to", total), ("fp", total) }, cancellationToken);
            }
            catch (PosnetException e) when (e.Code != -2)
            {
                // Cancel the receipt opened with `trinit` before reporting the failure, so the next
                // receipt does not build on the items that were already issued. Skipped when the
                // connection itself is already closed.
                await connection.SendAsync("prncancel", null, cancellationToken);
                throw;
            }

            // Counters are read only after trend succeeds, so bt and bn already include the
            // receipt just closed.
            var closing = await connection.SendAsync("scnt", null, cancellationToken);
            var last = closing.Get("bt");

            return new FiscalPrintResult(
                Number: long.TryParse(last, out var received) ? received : null,
                Counter: Counter(closing),
                FiscalNumber: string.IsNullOrWhiteSpace(last) ? null : last.Trim(),
                UniqueNumber: await UniqueAsync(connection, closing, cancellationToken));
        }, cancellationToken);

    public Task<bool?> FiscalModeAsync(FiscalEndpoint printer, CancellationToken cancellationToken) =>
        WithPrinterAsync<bool?>(printer, async connection =>
        {
            // `sfsk` reports the fiscal mode in `fs`: "1", "T" or "Y" means it is on.
            var setup = await TryAsync(connection, "sfsk", cancellationToken);

            // No reply or a blank fs gives null (unknown). Any other value outside the accepted
            // yes values means fiscal mode is off.
            return setup?.Get("fs") switch
            {
                null => null,
                "1" or "T" or "t" or "Y" or "y" => true,
                var value when !string.IsNullOrWhiteSpace(value) => false,
                _ => null,
            };
        }, cancellationToken);

    public Task<string?> UniqueNumberAsync(FiscalEndpoint printer, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, connection => UniqueAsync(connection, null, cancellationToken), cancellationToken);

    /// <summary>
    /// The device's own unique number, if the model reports one, falling back on the number the
    /// receipt counters carry.
    /// </summary>
    private static async Task<string?> UniqueAsync(PosnetConnection connection, PosnetMessage? counters,
        CancellationToken cancellationToken)
    {
        var real = await TryAsync(connection, "getrealid", cancellationToken);

        if (real is not null && Text(real.Get("nu")) is { } number)
            return number;

        // scnt is queried only when the caller passed no counters, and only after getrealid gave
        // no usable number.
        counters ??= await TryAsync(connection, "scnt", cancellationToken);

        return Text(counters?.Get("nu"));
    }

    public Task<FiscalPrinterInfoDto> InfoAsync(FiscalEndpoint printer, DateTimeOffset now, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            var items = new List<FiscalInfoItem>();

            void Add(string group, string label, string? value, string? valueKey = null, bool warning = false) =>
                items.Add(new FiscalInfoItem(group, "Fiscal.Info." + label, value, valueKey, warning));

            var identity = await TryAsync(connection, "getrealid", cancellationToken);
            var fiscal = await TryAsync(connection, "sfsk", cancellationToken);
            var counters = await TryAsync(connection, "scnt", cancellationToken);
            // The same fallback as UniqueAsync: getrealid first, then the counters.
            var serial = Text(identity?.Get("nu")) ?? Text(counters?.Get("nu"));

            Add("identity", "Model", Text(identity?.Get("nm")));
            Add("identity", "Version", Text(identity?.Get("vr")));
            Add("identity", "Firmware", Text(identity?.Get("vf")));
            Add("identity", "UniqueNumber", serial);

            var header = await TryAsync(connection, "hdrget", cancellationToken);

            Add("header", "Header", HeaderText(header?.Get("tx")));

            var clock = await TryAsync(connection, "rtcget", cancellationToken);
            // tm is preferred, and da is used only when tm is absent or unreadable.
            var time = ParseTime(clock?.Get("tm")) ?? ParseTime(clock?.Get("da"));

            Add("clock", "Clock", time?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            if (time is { } local)
            {
                // A positive difference means the printer's clock is ahead. For example, printer
                // 12:00:30 against station 12:00:00 shows "+30 s", and an exact match shows "0 s".
                var difference = local - now;

                // The warning needs more than 120 seconds either way, so exactly two minutes is
                // not flagged.
                Add("clock", "ClockDifference",
                    $"{((int)Math.Round(difference.TotalSeconds)).ToString("+0;-0;0", CultureInfo.InvariantCulture)} s",
                    warning: Math.Abs(difference.TotalSeconds) > ClockTolerance.TotalSeconds);
            }

            Add("fiscal", "FiscalMode", null, Flag(fiscal?.Get("fs")));
            // The daily report count comes from sfsk when present and from scnt otherwise.
            Add("fiscal", "DailyReports", Text(fiscal?.Get("rd")) ?? Text(counters?.Get("rd")));
            Add("fiscal", "LastDailyReport",
                (ParseTime(fiscal?.Get("tm")) ?? ParseTime(fiscal?.Get("rw")))
                    ?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            Add("fiscal", "VatChanges", Text(fiscal?.Get("vt")));
            Add("fiscal", "VatRates", fiscal is null ? null : Rates(fiscal));

            Add("counters", "Receipts", Text(counters?.Get("bn")));
            Add("counters", "ReceiptsCancelled", Text(counters?.Get("bc")));
            Add("counters", "Invoices", Text(counters?.Get("fn")));
            Add("counters", "InvoicesCancelled", Text(counters?.Get("fc")));
            Add("counters", "LastReceipt", Text(counters?.Get("bt")));

            var deviceState = await TryAsync(connection, "sdev", cancellationToken);
            var printerState = await TryAsync(connection, "sprn", cancellationToken);
            var device = deviceState?.Get("ds");

            // The state code becomes a translation key, and any code other than "0" is flagged.
            Add("state", "Device", null, device is null ? null : "Fiscal.Info.Device." + device,
                warning: device is not null and not "0");

            var mechanism = printerState?.Get("pr");

            Add("state", "Mechanism", null, mechanism is null ? null : "Fiscal.Info.Mechanism." + mechanism,
                warning: mechanism is not null and not "0");
            Add("state", "PaperEnding", null, Flag(deviceState?.Get("pe")), warning: deviceState?.Get("pe") is "1" or "T");

            var use = await TryAsync(connection, "usetypeget", cancellationToken);
            var ownership = await TryAsync(connection, "ownershiptypeget", cancellationToken);
            var cash = await TryAsync(connection, "scashstate", cancellationToken);

            var usage = use?.Get("ty");

            Add("use", "UseType", null, usage is null ? null : "Fiscal.Info.UseType." + usage);

            var owner = ownership?.Get("ty");

            Add("use", "Ownership", null, owner is null ? null : "Fiscal.Info.Ownership." + owner);
            // cs is in grosze: 12345 is shown as 123,45 in Polish formatting.
            Add("use", "Cash",
                long.TryParse(cash?.Get("cs"), out var grosze)
                    ? ((decimal)grosze / 100).ToString("N2", CultureInfo.GetCultureInfo("pl-PL"))
                    : null);

            // Present is true whenever the connection opened, even if every query was refused.
            return new FiscalPrinterInfoDto(Connected: true, Error: null, UniqueNumber: serial, Items: items);
        }, cancellationToken);

    /// <summary>
    /// Some models refuse a query they do not know, so one that fails does not end the whole report —
    /// the group it belongs to simply has no values.
    /// </summary>
    private static async Task<PosnetMessage?> TryAsync(PosnetConnection connection, string command,
        CancellationToken cancellationToken)
    {
        try
        {
            return await connection.SendAsync(command, null, cancellationToken);
        }
        catch (PosnetException e) when (e.Code != -2)
        {
            // Never the closed-transport code: a connection already lost could not carry a later query
            // either, so the report ends rather than issuing one that is certain to fail.
            return null;
        }
    }

    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string? Flag(string? value) => value switch
    {
        null => null,
        "1" or "T" or "t" or "Y" or "y" => "Common.Yes",
        _ => "Common.No",
    };

    /// <summary>
    /// The configured header, without the markup the device itself uses for alignment and emphasis.
    /// </summary>
    public static string? HeaderText(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;

        // Each "&" is removed together with the character after it. For example, "&cSHOP&c\r\n\r\n
        // Street " becomes "SHOP\nStreet", with blank lines dropped.
        var lines = FormattingMarks().Replace(header, "").Replace("\r", "")
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);

        return string.Join("\n", lines);
    }

    [GeneratedRegex("&.")]
    private static partial Regex FormattingMarks();

    /// <summary>
    /// A time carrying its own offset is taken as it is; one without is taken in the station's own
    /// zone.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Only a value containing 'T' goes to the general parser; the device's own
        // "yyyy-MM-dd;HH:mm" form falls through to the exact parse below.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) &&
            value.Contains('T'))
            return parsed;

        // AssumeLocal gives the result the station's current offset, not the printer's.
        return DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd;HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var local)
            ? new DateTimeOffset(local)
            : null;
    }

    /// <summary>The lettered VAT rates the device reports, e.g. <c>A 23,00 %, B zw.</c>.</summary>
    private static string Rates(PosnetMessage fiscal) => string.Join(", ",
        "abcdefg".Select(letter => (letter: char.ToUpperInvariant(letter),
                rate: PosnetProtocol.ParseNumber(fiscal.Get($"v{letter}"))))
            .Where(rate => rate.rate is <= 100)
            .Select(rate => rate.rate == 100 ? $"{rate.letter} zw." : $"{rate.letter} {rate.rate.Value.ToString("0.00", CultureInfo.GetCultureInfo("pl-PL"))} %"));

    public Task DailyReportAsync(FiscalEndpoint printer, DateOnly day, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            await connection.SendAsync("dailyrep", [("da", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))],
                cancellationToken);

            // The value only satisfies WithPrinterAsync's result type.
            return true;
        }, cancellationToken);

    /// <summary>
    /// Cash put into the drawer, or taken out of it.
    /// </summary>
    public Task CashAsync(FiscalEndpoint printer, decimal amount, bool cashIn, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            // wp carries the direction: true for cash put in, false for cash taken out.
            await connection.SendAsync("cash", [("kw", PosnetProtocol.Amount(amount)), ("wp", PosnetProtocol.Bool(cashIn))],
                cancellationToken);

            return true;
        }, cancellationToken);

    public Task OpenDrawerAsync(FiscalEndpoint printer, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            // `opendrwr` takes no parameters and activates a connected drawer.
            await connection.SendAsync("opendrwr", null, cancellationToken);

            return true;
        }, cancellationToken);

    public Task<string?> PrintFormAsync(FiscalEndpoint printer, FiscalForm form, CancellationToken cancellationToken) =>
        WithPrinterAsync(printer, async connection =>
        {
            // Holds the device's refusal message for the QR code; null means the code printed or
            // none was asked for.
            string? withoutCode = null;

            // The code is loaded first and printed at the end of the form.
            var code = form.QrCode;

            if (!string.IsNullOrWhiteSpace(code))
            {
                try
                {
                    // The code is trimmed and cut to 2000 UTF-8 bytes before hex encoding, so tx
                    // never exceeds 4000 characters; the cut counts bytes, so it can fall inside a
                    // multi-byte character.
                    var bytes = Encoding.UTF8.GetBytes(code.Trim());

                    await connection.SendAsync("qrcode", new[]
                    {
                        ("px", "4"),
                        ("el", "1"),
                        ("hx", "1"),
                        ("tx", Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, MaxQrBytes)))),
                    }, cancellationToken);
                }
                catch (PosnetException e) when (e.Code != -2)
                {
                    // An unsupported model answers an unknown instruction; the form stands on its text.
                    withoutCode = e.Message;
                }
            }

            // formstart is sent before the try below, so a refusal here is reported without
            // prncancel.
            await connection.SendAsync("formstart", new[]
            {
                ("fn", SuperForm),
                ("fh", NonFiscalHeader),
                ("al", Cut(form.Title)),
            }, cancellationToken);

            try
            {
                foreach (var line in form.Lines)
                    switch (line.Style)
                    {
                        case FiscalFormStyle.Separator:
                            await connection.SendAsync("formcmd", new[] { ("fn", SuperForm), ("cm", "1") }, cancellationToken);
                            break;
                        case FiscalFormStyle.Blank:
                            await connection.SendAsync("formcmd", new[] { ("fn", SuperForm), ("cm", "0") }, cancellationToken);
                            break;
                        default:
                            // Text that is empty after cutting is skipped, but whitespace-only
                            // text is still sent.
                            var text = Cut(line.Text);

                            if (text.Length > 0)
                                await connection.SendAsync("formformattedline", new[]
                                {
                                    ("s1", Formatted(text, line.Style)),
                                    ("fn", SuperForm),
                                }, cancellationToken);
                            break;
                    }

                // The 2D print is tried only when the code was loaded; a refusal is recorded and
                // the form still ends normally.
                if (!string.IsNullOrWhiteSpace(code) && withoutCode is null)
                {
                    try
                    {
                        await connection.SendAsync("formbarcode2d", [("fn", SuperForm)], cancellationToken);
                    }
                    catch (PosnetException e) when (e.Code != -2)
                    {
                        withoutCode = e.Message;
                    }
                }

                await connection.SendAsync("formend", [("fn", SuperForm)], cancellationToken);
            }
            catch (PosnetException e) when (e.Code != -2)
            {
                await connection.SendAsync("prncancel", null, cancellationToken);
                throw;
            }

            // Some models refuse a 2D code altogether; the form stands on its text.
            return withoutCode;
        }, cancellationToken);

    /// <summary>Bold and centered text as the device's markup for them, and plain text otherwise.</summary>
    private static string Formatted(string text, FiscalFormStyle style) => style switch
    {
        FiscalFormStyle.Bold => $"&h{text}&h",
        FiscalFormStyle.Center => $"&c{text}&c",
        _ => text,
    };

    /// <summary>A line held to the printer's width, with the markup's own characters disarmed.</summary>
    private static string Cut(string text)
    {
        // A form line has its ampersands replaced so user text cannot open device markup, and line
        // breaks become spaces so it stays one printed line. The 40-character cut comes before
        // Formatted adds its markup, so the markup does not count against the width.
        var value = text.Replace('&', '+').Replace('\n', ' ').Replace('\r', ' ');

        return value.Length <= FormWidth ? value : value[..FormWidth];
    }

    /// <summary>
    /// A missing or non-numeric bn gives 0 here, where the status report gives null.
    /// </summary>
    private static long Counter(PosnetMessage counters) =>
        long.TryParse(counters.Get("bn"), out var counter) ? counter : 0;

    /// <summary>
    /// The longest a printer's clock may differ from the station's before the report flags it — two
    /// minutes.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One device cannot serve two commands at once, so connections to the same one are made one at
    /// a time; a second would otherwise collide with its own answer.
    /// </summary>
    private async Task<T> WithPrinterAsync<T>(FiscalEndpoint printer,
        Func<PosnetConnection, Task<T>> work, CancellationToken cancellationToken)
    {
        // The gate is keyed by the host and port as written, so one device reached under two host
        // spellings gets two separate gates.
        var gate = Locks.GetOrAdd($"{printer.Host}:{printer.Port}", _ => new SemaphoreSlim(1, 1));

        // The wait sits outside the try, so a wait cancelled before the gate is taken never
        // releases a gate it does not hold.
        await gate.WaitAsync(cancellationToken);

        try
        {
            // The connection is opened and disposed inside the gate, and disposal ends with the
            // try block before the finally releases the gate, so the next caller never meets this
            // connection still open.
            await using var connection = await PosnetConnection.OpenAsync(printer.Host, printer.Port, Timeout, cancellationToken);

            return await work(connection);
        }
        finally
        {
            gate.Release();
        }
    }
}
