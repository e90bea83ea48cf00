/*
 * Runs a software POSNET fiscal printer on a loopback TCP listener. The constructor starts
 * listening and launches an accept loop, and each connection gets its own read loop that cuts
 * incoming bytes into frames at every ETX byte. Each frame is parsed and dispatched by command
 * name, with printer state changed under one lock so several connections act on a single printer.
 * Tests can arm failures through FailNext and DropAnswerToEnd, then read Commands, Receipts and
 * Forms to see what the driver did. DisposeAsync cancels the loops and stops the listener, acting
 * on the first call only.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>
/// A fiscal printer held in software — the POSNET fiscal protocol answered
/// over loopback TCP, so a driver can be tested without the real device.
/// </summary>
public sealed class PosnetSimulator : IAsyncDisposable
{
    private readonly TcpListener _listener;
    /// <summary>
    /// Cancelled at dispose to end both the accept loop and every connection's read loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Serialises command handling across connections, so the transaction and form fields below
    /// change one command at a time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The accept loop, awaited in DisposeAsync so the listener is not left mid-accept.
    /// </summary>
    private readonly Task _loop;
    /// <summary>
    /// 0 until disposal starts, then 1, set with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    // current transaction / form state / issuance memory
    private bool _inTransaction;
    /// <summary>
    /// Sum of trpayment amounts since the last trinit; trend requires it to reach the receipt
    /// total.
    /// </summary>
    private long _paid;
    private string? _nip;
    /// <summary>
    /// Line and advance lists of the open transaction; trinit clears both, and trend copies them
    /// into the receipt.
    /// </summary>
    private readonly List<SimulatedLine> _lines = [];
    private readonly List<SimulatedAdvance> _advances = [];
    /// <summary>
    /// The form open between formstart and formend, or null; it is a record replaced with a `with`
    /// copy on each added line.
    /// </summary>
    private SimulatedForm? _form;
    /// <summary>
    /// Text from the last qrcode command, consumed by the next formbarcode2d.
    /// </summary>
    private string? _code;

    /// <summary>
    /// Port 0 lets the system choose a free port, which Port then reports.
    /// </summary>
    public PosnetSimulator(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        // The accept loop starts right after listening, so a driver may connect as soon as the
        // constructor returns.
        _loop = Task.Run(AcceptAsync);
    }

    /// <summary>
    /// Read from the bound endpoint, so it gives the real port even when 0 was passed in.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Seven rates, indexed by the vt value 0 to 6 and named by letters a to g in sfsk and vatget.
    /// trline refuses any index whose rate is above 100, which with these defaults means indexes 4
    /// and 5; 100 at index 6 passes.
    /// </summary>
    public decimal[] VatRates { get; } =
        [23m, 8m, 5m, 0m, 101m, 101m, 100m];

    /// <summary>
    /// The fiscal memory's identifying number, answered to "getrealid" and,
    /// when no identification number is set, sent as "nu" in the counters and
    /// fiscal state.
    /// </summary>
    public string? UniqueNumber { get; set; } = "SIM 0000000001";

    /// <summary>
    /// Returned unchanged as the tx value of hdrget.
    /// </summary>
    public string Header { get; set; } = "&c&bSymulator POSNET&b\n&cul. Testowa 1, 00-001 Warszawa\n&cNIP 000-000-00-00";

    /// <summary>
    /// Three states sent as fs in sfsk: true gives "1", false gives "0", null an empty value.
    /// </summary>
    public bool? Fiscal { get; set; } = true;

    /// <summary>
    /// Raised by one on each accepted trend and reported as bn in scnt.
    /// </summary>
    public long ReceiptCounter { get; private set; }

    /// <summary>The serial of the most recently completed receipt — the one the customer is handed.</summary>
    public long LastReceiptNumber { get; private set; }

    /// <summary>
    /// Changed only by the cash command and reported by scashstate; a non-withdraw entry subtracts
    /// and is refused when it would take the balance below zero.
    /// </summary>
    public long Cash { get; private set; }

    /// <summary>
    /// Raised by dailyrep and reported as rd in both scnt and sfsk.
    /// </summary>
    public int DailyReports { get; private set; }

    /// <summary>
    /// Takes precedence over UniqueNumber as the nu value.
    /// </summary>
    public string? IdentificationNumber { get; set; }

    /// <summary>
    /// The simulated printer's clock, relative to the host's.
    /// </summary>
    public TimeSpan ClockOffset { get; set; }

    /// <summary>How many times the cash drawer was opened.</summary>
    public int DrawerOpened { get; private set; }

    /// <summary>
    /// One entry per accepted trend, holding array copies of its lines and advances.
    /// </summary>
    public ConcurrentQueue<SimulatedReceipt> Receipts { get; } = new();

    /// <summary>
    /// One entry per formend, in the state the form had reached.
    /// </summary>
    public ConcurrentQueue<SimulatedForm> Forms { get; } = new();

    /// <summary>
    /// Every command the driver sent, in order, by command name without a
    /// leading '!'. A test reads this after a flow to assert which orders were
    /// and were not sent.
    /// </summary>
    public ConcurrentQueue<string> Commands { get; } = new();

    /// <summary>
    /// Commands armed to fail the next time they are sent, keyed by command
    /// name, with the protocol error code to answer with. An entry is removed
    /// when it is used.
    /// </summary>
    public ConcurrentDictionary<string, int> FailNext { get; } = new();

    /// <summary>When set, a finishing transaction's answer is not sent — a connection lost mid-answer.</summary>
    public bool DropAnswerToEnd { get; set; }

    /// <summary>
    /// Accepts clients until stop is requested; a cancelled accept or a listener already stopped
    /// ends the loop instead of faulting it.
    /// </summary>
    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            // Not awaited, so a long-lived connection never blocks further accepts.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>
    /// Reads in 512-byte chunks into a growing buffer and handles every complete frame in it; a
    /// partial frame stays buffered for the next read. For example, a read holding one whole frame
    /// and half of another answers the first and keeps the half. The loop ends on end of stream,
    /// cancellation or an IOException.
    /// </summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var chunk = new byte[512];
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    var count = await stream.ReadAsync(chunk, _stop.Token);
                    if (count == 0) return;
                    buffer.AddRange(chunk.AsSpan(0, count));

                    // A command frame runs to an ETX.
                    int end;
                    while ((end = buffer.IndexOf((byte)0x03)) >= 0)
                    {
                        // The frame keeps its ETX and is removed from the buffer before handling,
                        // so the next search finds the following frame.
                        var frame = buffer.GetRange(0, end + 1).ToArray();
                        buffer.RemoveRange(0, end + 1);
                        var answer = Handle(frame);
                        // A null answer writes nothing, which is how DropAnswerToEnd leaves trend
                        // unanswered.
                        if (answer is not null) await stream.WriteAsync(answer, _stop.Token);
                    }
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested) { }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// A frame that fails to parse is answered with error 1 under the name "ERR" and is not
    /// recorded. Otherwise the command name, with any leading '!' removed, is recorded before an
    /// armed failure is checked, so commands failed on purpose still appear in Commands.
    /// </summary>
    private byte[]? Handle(byte[] frame)
    {
        PosnetMessage message;
        try { message = PosnetProtocol.Parse(frame); }
        catch (PosnetException) { return Error("ERR", 1); }
        var command = message.Command.TrimStart('!');

        Commands.Enqueue(command);

        // An armed failure is used once and answers before any state changes.
        if (FailNext.TryRemove(command, out var failCode)) return Error(command, failCode);

        lock (_gate)
        {
            switch (command)
            {
                // hello
                case "sdev":
                    // tl reports whether a transaction is open.
                    return Answer(command,
                        ("ds", "0"),
                        ("qe", "1"),
                        ("pe", "0"),
                        ("tl", _inTransaction ? "1" : "0"));

                case "sprn":
                    return Answer(command, ("pr", "0"));

                case "scnt":
                    return Answer(command,
                        ("bn", ReceiptCounter.ToString(CultureInfo.InvariantCulture)),
                        ("bt", LastReceiptNumber.ToString(CultureInfo.InvariantCulture)),
                        ("rd", DailyReports.ToString(CultureInfo.InvariantCulture)),
                        ("bc", "0"),
                        ("fn", "0"),
                        ("fc", "0"),
                        ("nu", Identification));

                case "sfsk":
                    var answer = new List<(string, string)>();
                    answer.Add(("fs", Fiscal is true ? "1" : Fiscal is false ? "0" : ""));
                    answer.Add(("cl", "1"));
                    answer.Add(("rd", DailyReports.ToString(CultureInfo.InvariantCulture)));
                    answer.Add(("vt", "1"));
                    // Rates use Polish formatting with two decimals, so 23 is sent as "23,00".
                    answer.AddRange("abcdefg".Select((letter, i) => ("v" + letter, VatRates[i].ToString("0.00", CultureInfo.GetCultureInfo("pl-PL")))));
                    answer.Add(("rw", "2026-01-01;00:00"));
                    answer.Add(("nu", Identification));
                    return Answer(command, answer.ToArray());

                case "hdrget":
                    return Answer(command, ("tx", Header));

                case "vatget":
                    return Answer(command, "abcdefg".Select((letter, i) => ("v" + letter, VatRates[i].ToString("0.00", CultureInfo.GetCultureInfo("pl-PL")))).ToArray());

                case "rtcget":
                    // The host clock shifted by ClockOffset, sent as a date-and-minute value and
                    // as a full timestamp with offset.
                    var now = DateTimeOffset.Now + ClockOffset;
                    return Answer(command,
                        ("da", now.ToString("yyyy-MM-dd;HH:mm", CultureInfo.InvariantCulture)),
                        ("tm", now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)));

                case "ownershiptypeget":
                    return Answer(command, ("ty", "1"));

                case "usetypeget":
                    return Answer(command, ("ty", "1"));

                case "trinit":
                    // A second trinit while one is open is refused with 2038; otherwise the
                    // transaction state is reset.
                    if (_inTransaction) return Error(command, 2038);
                    _inTransaction = true;
                    _paid = 0;
                    _nip = null;
                    _lines.Clear();
                    _advances.Clear();
                    return Answer(command);

                case "trline":
                {
                    if (!_inTransaction) return Error(command, 2005);

                    // A missing vt becomes -1 and fails the range check, which runs before
                    // VatRates is indexed.
                    var vat = int.Parse(message.Get("vt") ?? "-1", CultureInfo.InvariantCulture);
                    if (vat is < 0 or > 6 || VatRates[vat] > 100) return Error(command, 2000);

                    var price = long.Parse(message.Get("pr") ?? "0", CultureInfo.InvariantCulture);
                    // Quantity defaults to 1. The total comes from wa when present, otherwise
                    // price times quantity rounded away from zero: price 199 at quantity 1.5 gives
                    // 298.5 and so 299.
                    var quantity = PosnetProtocol.ParseNumber(message.Get("il")) ?? 1;
                    var total = message.Get("wa") is { } wa
                        ? long.Parse(wa, CultureInfo.InvariantCulture)
                        : (long)Math.Round(price * quantity, MidpointRounding.AwayFromZero);

                    var discountText = message.Get("rw");
                    var discount = discountText is null ? 0 : long.Parse(discountText, CultureInfo.InvariantCulture);
                    // A discount must not be negative and, when given, must stay below the line
                    // total. The stored total is net of it: wa 1000 with rw 100 stores 900.
                    if (discount < 0 || (discount > 0 && discount >= total)) return Error(command, 1950);

                    _lines.Add(new SimulatedLine(
                        message.Get("na") ?? "",
                        vat,
                        price,
                        quantity,
                        total - discount)
                    {
                        Discount = discount,
                    });
                    return Answer(command);
                }

                case "tradvance":
                {
                    if (!_inTransaction) return Error(command, 2005);

                    var advanceLetter = int.Parse(message.Get("vt") ?? "-1", CultureInfo.InvariantCulture);
                    var paymentType = long.Parse(message.Get("pr") ?? "0", CultureInfo.InvariantCulture);
                    var amount = long.Parse(message.Get("wa") ?? "0", CultureInfo.InvariantCulture);

                    // What is still open under this rate: line totals at that vt minus advances
                    // already entered at it.
                    var openForRegister = _lines.Where(l => l.Vat == advanceLetter).Sum(l => l.Total) -
                        _advances.Where(a => a.Vat == advanceLetter).Sum(a => a.Amount);

                    // The pr value is the advance's amount, stored when accepted. The wa value is
                    // checked against the rate's full line total, pr against what is still open.
                    // With lines of 1000 at one rate and an earlier advance of 300, pr 800 is
                    // refused and pr 700 accepted.
                    if (paymentType <= 0) return Error(command, 1966);
                    // An advance must leave the VAT rate it is entered under
                    // something to count over.
                    if (amount > openForRegister + _advances.Where(a => a.Vat == advanceLetter).Sum(a => a.Amount) || paymentType > openForRegister)
                        return Error(command, 1963);

                    _advances.Add(new SimulatedAdvance(advanceLetter, paymentType));
                    return Answer(command);
                }

                case "getrealid":
                    // With no UniqueNumber set the command fails with error 1.
                    if (UniqueNumber is null) return Error(command, 1);
                    return Answer(command,
                        ("nm", "POSNET SIMULATOR"),
                        ("vr", "1.00"),
                        ("nu", UniqueNumber),
                        ("vf", "1.00.SIM"));

                case "trpayment":
                    // Payments add up whether or not a transaction is open.
                    _paid += long.Parse(message.Get("wa") ?? "0", CultureInfo.InvariantCulture);
                    return Answer(command);

                case "trnipset":
                    _nip = message.Get("ni");
                    return Answer(command);

                case "trend":
                {
                    // Net total is lines minus advances. trend needs an open transaction, a to
                    // value equal to it, and payments at least that large, else error 400: lines
                    // of 1000 with an advance of 300 need to 700 and payments of 700 or more.
                    var total = _lines.Sum(l => l.Total) - _advances.Sum(a => a.Amount);
                    if (!_inTransaction || long.Parse(message.Get("to") ?? "-1", CultureInfo.InvariantCulture) != total || _paid < total)
                        return Error(command, 400);
                    _inTransaction = false;
                    // Both counters rise together, and the receipt is queued before the answer is
                    // chosen.
                    ReceiptCounter++;
                    LastReceiptNumber++;
                    Receipts.Enqueue(new SimulatedReceipt(LastReceiptNumber, _lines.ToArray(), total, _nip)
                    {
                        Advances = _advances.ToArray(),
                    });
                    // With DropAnswerToEnd set the receipt is already recorded and the transaction
                    // closed, yet the driver gets no reply.
                    return DropAnswerToEnd ? null : Answer(command);
                }

                // cancel the transaction and the form alike
                case "trcancel":
                // Both names close the transaction and any open form; payments, NIP and advances
                // stay until the next trinit resets them.
                case "prncancel":
                    _inTransaction = false;
                    _lines.Clear();
                    _form = null;
                    return Answer(command);

                case "formstart":
                    // Only one form may be open; a second formstart gets 2506.
                    if (_form is not null) return Error(command, 2506);
                    _form = new SimulatedForm(message.Get("al") ?? "", [], null);
                    return Answer(command);

                case "formformattedline":
                case "formbarcode2d":
                case "formcmd":
                case "formend":
                    // Any other name reaching this point is formend.
                    var kind = command switch
                    {
                        "formformattedline" => 1,
                        "formbarcode2d" => 3,
                        "formcmd" => 2,
                        _ => 4,
                    };
                    // Every form command before formstart is refused with 2505.
                    if (_form is null) return Error(command, 2505);

                    switch (kind)
                    {
                        case 1:
                            _form = _form with
                            {
                                Lines = [.. _form.Lines, message.Get("s1") ?? ""],
                            };
                            return Answer(command);

                        case 2:
                            // cm "1" adds a "---" line, any other value an empty line.
                            _form = _form with
                            {
                                Lines = [.. _form.Lines, message.Get("cm") == "1" ? "---" : ""],
                            };
                            return Answer(command);

                        case 3:
                            // A 2D barcode needs a qrcode sent earlier, and it consumes that text.
                            if (_code is null) return Error(command, 3200);
                            _form = _form with { Code = _code };
                            _code = null;
                            return Answer(command);

                        default:
                            // formend publishes the form and leaves no form open.
                            Forms.Enqueue(_form);
                            _form = null;
                            return Answer(command);
                    }

                case "qrcode":
                    // tx is read as hex and decoded as UTF-8 text.
                    _code = Encoding.UTF8.GetString(Convert.FromHexString(message.Get("tx") ?? ""));
                    return Answer(command);

                case "cash":
                {
                    var amount = long.Parse(message.Get("kw") ?? "0", CultureInfo.InvariantCulture);
                    // Any of these values counts as a withdraw; an absent wp does not.
                    var withdraw = message.Get("wp") is "1" or "T" or "t" or "Y" or "y";
                    if (!withdraw && amount > Cash) return Error(command, 503);
                    Cash += withdraw ? amount : -amount;
                    return Answer(command);
                }

                case "scashstate":
                    return Answer(command, ("cs", Cash.ToString(CultureInfo.InvariantCulture)));

                case "opendrwr":
                    DrawerOpened++;
                    return Answer(command);

                case "dailyrep":
                    DailyReports++;
                    return Answer(command);

                default:
                    return Error(command, 1);
            }
        }
    }

    /// <summary>
    /// IdentificationNumber first, then UniqueNumber, else an empty string.
    /// </summary>
    private string Identification => IdentificationNumber ?? UniqueNumber ?? "";

    private static byte[] Answer(string command, params (string, string)[] values) =>
        PosnetProtocol.Frame(command, values);

    /// <summary>
    /// An error is an ordinary answer frame whose single "?" field carries the code.
    /// </summary>
    private static byte[] Error(string command, int code) =>
        PosnetProtocol.Frame(command, ("?", code.ToString(CultureInfo.InvariantCulture)));

    public async ValueTask DisposeAsync()
    {
        // The host may stop its services twice (the test factory and the program's own run both do);
        // only the first call stops the simulator.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        // Cancelling ends the accept and read loops; stopping the listener ends an accept still
        // pending.
        await _stop.CancelAsync();
        _listener.Stop();
        // Any exception from the accept loop is discarded, since shutdown cancels it on purpose.
        try { await _loop; } catch (Exception) { }
        // Disposed last, once the accept loop has finished using its token.
        _stop.Dispose();
    }
}
