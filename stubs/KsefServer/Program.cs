// Stand-in for the KSeF system (the Ministry's e-invoicing API, api[-test].ksef.mf.gov.pl, and its
// Latarnia availability service), which cannot be reached here. It answers the calls the client
// stand-in stubs/KSeF.Client makes for PrileNix.Ksef.Server, keeping everything in memory:
// public-key certificate, auth challenge → KSeF token or signed (XML-DSig) request → status → redeem;
// online sessions (AES-256 session key RSA-OAEP-encrypted to this server), invoices decrypted and
// checked (hashes, FA(3) root, seller NIP of the context, P_1, P_2, KodWaluty, P_15, RodzajFaktury),
// each accepted one given a KSeF number valid under PrileNix.Sales.Contracts KsefNumbers (NIP-yyyyMMdd-12 hex-CRC-8 0x07),
// a refused one a 4xx status with the reasons (440 when the seller's P_2 + RodzajFaktury was already
// accepted); metadata query by seller (Subject1) or buyer (Subject2) and issue-date range with paging; the invoice XML by KSeF number; Latarnia "status" AVAILABLE.
// Listens on http://127.0.0.1:5083 unless --urls says otherwise; --Token X accepts only that KSeF
// token (any non-empty one without it). Point the host at it with Ksef:Environment=test,
// Ksef:ApiUrl=http://127.0.0.1:5083 and Ksef:LighthouseUrl=http://127.0.0.1:5083/.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using KSeF.Client.Api.Services;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Certificates;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Lighthouse;
using KSeF.Client.Core.Models.Sessions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5083");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();
var requiredToken = app.Configuration["Token"];

// One RSA key, in one certificate, serves both the session keys and the KSeF tokens.
using var rsa = RSA.Create(2048);
using var certificate = new CertificateRequest("CN=KSeF stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
CryptoConfig.AddAlgorithm(typeof(SignatureService.EcdsaSha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
XNamespace fa = "http://crd.gov.pl/wzor/2025/06/25/13775/";
XNamespace authNs = AuthCoordinator.AuthNamespace;

var challenges = new ConcurrentDictionary<string, DateTimeOffset>();
var authentications = new ConcurrentDictionary<string, Authentication>(); // by authentication token
// Access tokens stay valid until the process ends. The 15-minute ValidUntil that redeem reports is
// never checked, whereas KSeF refuses an expired access token.
var accessTokens = new ConcurrentDictionary<string, string>();            // access token → context NIP
var sessions = new ConcurrentDictionary<string, Session>();
var invoices = new ConcurrentDictionary<string, Invoice>();               // by KSeF number

string? ContextNip(HttpRequest request) =>
    Bearer(request) is { } token && accessTokens.TryGetValue(token, out var nip) ? nip : null;

IResult Started(string nip)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var authentication = new Authentication(Reference("AU"), nip);
    authentications[token] = authentication;
    return Results.Json(new SignatureResponse
    {
        ReferenceNumber = authentication.ReferenceNumber,
        AuthenticationToken = new TokenInfo { Token = token, ValidUntil = DateTimeOffset.UtcNow.AddMinutes(15) },
    }, statusCode: 202);
}

app.MapGet("/security/public-key-certificates", () => Results.Ok(new List<PemCertificateInfo>
{
    new() { Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)), Usage = ["SymmetricKeyEncryption", "KsefTokenEncryption"] },
}));

app.MapPost("/auth/challenge", () =>
{
    var challenge = new AuthenticationChallengeResponse { Challenge = Reference("CR"), Timestamp = DateTimeOffset.UtcNow };
    challenges[challenge.Challenge] = challenge.Timestamp;
    return Results.Ok(challenge);
});

app.MapPost("/auth/ksef-token", (AuthKsefTokenRequest request) =>
{
    if (!challenges.TryRemove(request.Challenge, out var issued))
        return Fail(400, "Nieznane lub już użyte wyzwanie (challenge).");
    if (request.ContextIdentifier.Type != "Nip" || !IsNip(request.ContextIdentifier.Value))
        return Fail(400, "Nieprawidłowy identyfikator kontekstu (NIP).");
    string plain;
    try { plain = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(request.EncryptedToken), RSAEncryptionPadding.OaepSHA256)); }
    catch (Exception e) when (e is FormatException or CryptographicException) { return Fail(400, "Nie można odszyfrować tokenu KSeF."); }
    // "token|timestamp in ms" — a KSeF token itself may hold '|'.
    var cut = plain.LastIndexOf('|');
    if (cut < 0 || plain[(cut + 1)..] != issued.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture))
        return Fail(400, "Znacznik czasu przy tokenie nie odpowiada wyzwaniu.");
    if (cut == 0 || !string.IsNullOrEmpty(requiredToken) && plain[..cut] != requiredToken)
        return Fail(401, "Nieprawidłowy token KSeF.");
    return Started(request.ContextIdentifier.Value);
});

app.MapPost("/auth/xades-signature", async (HttpRequest http) =>
{
    var body = await new StreamReader(http.Body, Encoding.UTF8).ReadToEndAsync();
    var document = new XmlDocument { PreserveWhitespace = true };
    try { document.LoadXml(body); }
    catch (XmlException e) { return Fail(400, "Żądanie nie jest poprawnym XML.", e.Message); }
    if (document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault() is not { } signature)
        return Fail(400, "Żądanie nie jest podpisane.");
    var signed = new SignedXml(document);
    bool valid;
    // CheckSignature() with no argument verifies against the key carried in the signature's own
    // KeyInfo, so a signature made with any key passes. KSeF also checks the signing certificate
    // and the holder's rights in the context.
    try { signed.LoadXml(signature); valid = signed.CheckSignature(); }
    catch (CryptographicException) { valid = false; }
    if (!valid)
        return Fail(400, "Podpis żądania jest nieprawidłowy.");
    var root = XDocument.Parse(body).Root;
    if (root?.Element(authNs + "Challenge")?.Value is not { } challenge || !challenges.TryRemove(challenge, out _))
        return Fail(400, "Nieznane lub już użyte wyzwanie (challenge).");
    var nip = root.Element(authNs + "ContextIdentifier")?.Element(authNs + "Nip")?.Value;
    return IsNip(nip) ? Started(nip!) : Fail(400, "Nieprawidłowy identyfikator kontekstu (NIP).");
});

// Answers 200 as soon as the token and reference match. KSeF may first report 100 while
// authentication is still running, so a caller's polling loop never waits here.
app.MapGet("/auth/{reference}", (string reference, HttpRequest http) =>
    Bearer(http) is { } token && authentications.TryGetValue(token, out var authentication) && authentication.ReferenceNumber == reference
        ? Results.Ok(new AuthStatus { Status = new StatusInfo { Code = 200, Description = "Uwierzytelnianie zakończone sukcesem" } })
        : Fail(401, "Nieprawidłowy token uwierzytelniania."));

// Issues only an access token and no refresh token, unlike KSeF's redeem, which returns both.
app.MapPost("/auth/token/redeem", (HttpRequest http) =>
{
    if (Bearer(http) is not { } token || !authentications.TryRemove(token, out var authentication))
        return Fail(401, "Nieprawidłowy lub już wykorzystany token uwierzytelniania.");
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    accessTokens[access] = authentication.Nip;
    return Results.Ok(new AuthenticationOperationStatusResponse
    {
        AccessToken = new TokenInfo { Token = access, ValidUntil = DateTimeOffset.UtcNow.AddMinutes(15) },
    });
});

app.MapPost("/sessions/online", (OpenOnlineSessionRequest request, HttpRequest http) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    if (request.FormCode.SystemCode != "FA (3)")
        return Fail(400, $"Nieobsługiwany kod formularza: {request.FormCode.SystemCode}.");
    byte[] key, iv;
    try
    {
        key = rsa.Decrypt(Convert.FromBase64String(request.Encryption.EncryptedSymmetricKey), RSAEncryptionPadding.OaepSHA256);
        iv = Convert.FromBase64String(request.Encryption.InitializationVector);
    }
    catch (Exception e) when (e is FormatException or CryptographicException) { return Fail(400, "Nie można odszyfrować klucza sesji."); }
    if (key.Length != 32 || iv.Length != 16)
        return Fail(400, "Klucz sesji musi mieć 256 bitów, a wektor inicjujący 128.");
    var session = new Session(Reference("SO"), nip, key, iv);
    sessions[session.ReferenceNumber] = session;
    // The 12-hour ValidUntil is only reported. A session here stays usable until it is closed or
    // the process stops, while KSeF expires it.
    return Results.Json(new OpenOnlineSessionResponse { ReferenceNumber = session.ReferenceNumber, ValidUntil = DateTimeOffset.UtcNow.AddHours(12) }, statusCode: 201);
});

app.MapPost("/sessions/online/{reference}/invoices", (string reference, SendInvoiceRequest request, HttpRequest http) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    if (!sessions.TryGetValue(reference, out var session) || session.Nip != nip)
        return Fail(404, $"Nie znaleziono sesji {reference}.");
    if (session.Closed)
        return Fail(400, $"Sesja {reference} jest zamknięta.");
    byte[] encrypted;
    try { encrypted = Convert.FromBase64String(request.EncryptedInvoiceContent); }
    catch (FormatException) { return Fail(400, "Zaszyfrowana faktura nie jest zapisana w base64."); }
    // Decryption and every check run inside the send request, so the status stored for the invoice
    // is already final (200 or 4xx). KSeF processes invoices asynchronously and reports 150 until
    // it is done.
    var (status, invoice) = Process(session, request, encrypted);
    if (invoice is not null)
        invoices[invoice.Summary.KsefNumber] = invoice;
    var invoiceReference = Reference("EE");
    session.Invoices[invoiceReference] = new SessionInvoice
    {
        ReferenceNumber = invoiceReference,
        InvoiceNumber = invoice?.Summary.InvoiceNumber,
        KsefNumber = invoice?.Summary.KsefNumber,
        AcquisitionDate = invoice?.Acquired,
        Status = status,
    };
    return Results.Json(new SendInvoiceResponse { ReferenceNumber = invoiceReference }, statusCode: 202);
});

app.MapGet("/sessions/{reference}/invoices/{invoiceReference}", (string reference, string invoiceReference, HttpRequest http) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    return sessions.TryGetValue(reference, out var session) && session.Nip == nip && session.Invoices.TryGetValue(invoiceReference, out var invoice)
        ? Results.Ok(invoice)
        : Fail(404, $"Nie znaleziono faktury {invoiceReference} w sesji {reference}.");
});

app.MapPost("/sessions/online/{reference}/close", (string reference, HttpRequest http) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    if (!sessions.TryGetValue(reference, out var session) || session.Nip != nip)
        return Fail(404, $"Nie znaleziono sesji {reference}.");
    // Closing only blocks further sends, and no UPO is produced. KSeF processes the closed session
    // and issues a UPO for it.
    session.Closed = true;
    return Results.NoContent();
});

app.MapPost("/invoices/query/metadata", (InvoiceQueryFilters filters, HttpRequest http, int pageOffset = 0, int pageSize = 10) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    if (pageOffset < 0 || pageSize is < 10 or > 250)
        return Fail(400, "pageOffset musi być nieujemny, a pageSize między 10 a 250.");
    var from = DateOnly.FromDateTime(filters.DateRange.From);
    var to = DateOnly.FromDateTime(filters.DateRange.To);
    var found = invoices.Values
        .Where(i => (filters.SubjectType == InvoiceSubjectType.Subject1 ? i.Summary.Seller?.Nip : i.BuyerNip) == nip
                    && i.IssueDate >= from && i.IssueDate <= to)
        .OrderBy(i => i.IssueDate).ThenBy(i => i.Acquired)
        .ToList();
    return Results.Ok(new PagedInvoiceResponse
    {
        Invoices = found.Skip(pageOffset * pageSize).Take(pageSize).Select(i => i.Summary).ToList(),
        HasMore = found.Count > (pageOffset + 1) * pageSize,
    });
});

app.MapGet("/invoices/ksef/{ksefNumber}", (string ksefNumber, HttpRequest http) =>
{
    if (ContextNip(http) is not { } nip) return Unauthorized();
    return invoices.TryGetValue(ksefNumber.Trim().ToUpperInvariant(), out var invoice) && (invoice.Summary.Seller?.Nip == nip || invoice.BuyerNip == nip)
        ? Results.Text(invoice.Xml, "application/xml", Encoding.UTF8)
        : Fail(404, $"Nie znaleziono faktury o numerze KSeF {ksefNumber}.");
});

// Latarnia: KSeF is available, no messages.
app.MapGet("/status", () => Results.Ok(new LighthouseStatus { Status = "AVAILABLE", Messages = [] }));

app.Run();

// Decrypts and checks one invoice; an accepted one gets its KSeF number.
(StatusInfo Status, Invoice? Invoice) Process(Session session, SendInvoiceRequest request, byte[] encrypted)
{
    static StatusInfo Refused(int code, string description, params string[] details) => new() { Code = code, Description = description, Details = details };
    if (Hash(encrypted) != request.EncryptedInvoiceHash || encrypted.LongLength != request.EncryptedInvoiceSize)
        return (Refused(435, "Błąd odszyfrowania pliku", "Skrót lub rozmiar zaszyfrowanej faktury różni się od zadeklarowanego."), null);
    byte[] plain;
    try
    {
        using var aes = Aes.Create();
        aes.Key = session.Key;
        plain = aes.DecryptCbc(encrypted, session.Iv);
    }
    catch (CryptographicException) { return (Refused(435, "Błąd odszyfrowania pliku", "Faktury nie da się odszyfrować kluczem sesji."), null); }
    if (Hash(plain) != request.InvoiceHash || plain.LongLength != request.InvoiceSize)
        return (Refused(435, "Błąd odszyfrowania pliku", "Skrót lub rozmiar faktury różni się od zadeklarowanego."), null);

    var xml = Encoding.UTF8.GetString(plain);
    XElement root;
    try { root = XDocument.Parse(xml).Root!; }
    catch (XmlException e) { return (Refused(430, "Błąd weryfikacji pliku faktury", e.Message), null); }
    if (root.Name != fa + "Faktura")
        return (Refused(430, "Błąd weryfikacji pliku faktury", $"Element główny {root.Name} nie jest Faktura schematu FA(3) ({fa.NamespaceName})."), null);

    string? Text(XElement? parent, string name) => parent?.Element(fa + name)?.Value.Trim() is { Length: > 0 } value ? value : null;
    var seller = root.Element(fa + "Podmiot1")?.Element(fa + "DaneIdentyfikacyjne");
    var buyer = root.Element(fa + "Podmiot2")?.Element(fa + "DaneIdentyfikacyjne");
    var body = root.Element(fa + "Fa");
    if (Text(seller, "NIP") is var sellerNip && sellerNip != session.Nip)
        return (Refused(410, "Nieprawidłowy zakres uprawnień", $"NIP sprzedawcy (Podmiot1) {sellerNip ?? "—"} nie jest NIP-em kontekstu sesji {session.Nip}."), null);

    // Only the elements named here are checked, not the full FA(3) XSD that KSeF validates each
    // invoice against. An invoice that KSeF would refuse on schema grounds can therefore be
    // accepted here.
    var problems = new List<string>();
    if (buyer is null) problems.Add("Brak nabywcy (Podmiot2/DaneIdentyfikacyjne).");
    if (body is null) problems.Add("Brak elementu Fa.");
    if (!DateOnly.TryParseExact(Text(body, "P_1"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var issued))
        problems.Add("P_1: brak daty wystawienia albo zły format (rrrr-mm-dd).");
    if (Text(body, "P_2") is null) problems.Add("P_2: brak numeru faktury.");
    if (Text(body, "KodWaluty") is not { Length: 3 }) problems.Add("KodWaluty: brak trzyliterowego kodu waluty.");
    if (!decimal.TryParse(Text(body, "P_15"), NumberStyles.Number, CultureInfo.InvariantCulture, out var gross))
        problems.Add("P_15: brak kwoty należności ogółem albo zły format.");
    if (Text(body, "RodzajFaktury") is not ("VAT" or "KOR" or "ZAL" or "ROZ" or "UPR" or "KOR_ZAL" or "KOR_ROZ"))
        problems.Add("RodzajFaktury: brak albo nieznany rodzaj faktury.");
    decimal Sum(string pattern) => body?.Elements().Where(e => Regex.IsMatch(e.Name.LocalName, pattern)).Sum(e =>
    {
        if (decimal.TryParse(e.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) return value;
        problems.Add($"{e.Name.LocalName}: zły format kwoty.");
        return 0m;
    }) ?? 0m;
    var net = Sum(@"^P_13_\d+(_\d+)?$");
    var vat = Sum(@"^P_14_\d+$");
    if (problems.Count > 0)
        return (Refused(450, "Błąd weryfikacji semantyki dokumentu faktury", [.. problems]), null);

    // Podmiot2: NIP, an EU VAT number, another id, or none.
    var (idType, idValue) = Text(buyer, "NIP") is { } nip ? ("Nip", nip)
        : Text(buyer, "NrVatUE") is { } ue ? ("VatUe", Text(buyer, "KodUE") + ue)
        : Text(buyer, "NrID") is { } other ? ("Other", other)
        : ("None", (string?)null);
    if (invoices.Values.Any(i => i.Summary.Seller?.Nip == session.Nip && i.Summary.InvoiceNumber == Text(body, "P_2")
                                 && i.Summary.InvoiceType == Text(body, "RodzajFaktury")))
        return (Refused(440, "Duplikat faktury", $"Faktura {Text(body, "P_2")} ({Text(body, "RodzajFaktury")}) sprzedawcy {session.Nip} została już przyjęta."), null);
    string number;
    do
    {
        var head = $"{session.Nip}-{DateTime.Now:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(6))}";
        number = $"{head}-{Crc8(head):X2}";
    } while (invoices.ContainsKey(number));
    var summary = new InvoiceSummary
    {
        KsefNumber = number,
        InvoiceNumber = Text(body, "P_2")!,
        IssueDate = new DateTimeOffset(issued.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
        Seller = new InvoiceSeller { Nip = session.Nip, Name = Text(seller, "Nazwa") },
        Buyer = new InvoiceBuyer { Identifier = new BuyerIdentifier { Type = idType, Value = idValue }, Name = Text(buyer, "Nazwa") },
        NetAmount = net,
        VatAmount = vat,
        GrossAmount = gross,
        Currency = Text(body, "KodWaluty"),
        InvoiceType = Text(body, "RodzajFaktury")!,
    };
    return (new StatusInfo { Code = 200, Description = "Sukces" },
        new Invoice(summary, idType == "Nip" ? idValue : null, issued, xml, DateTimeOffset.UtcNow));
}

static string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

static IResult Unauthorized() => Fail(401, "Brak albo nieważny token dostępu.");

// The error body the KSeF API answers with.
static IResult Fail(int status, string description, params string[] details) => Results.Json(
    new { exception = new { exceptionDetailList = new[] { new { exceptionCode = status, exceptionDescription = description, details } } } },
    statusCode: status);

static bool IsNip(string? nip) => nip is { Length: 10 } && nip.All(char.IsAsciiDigit) && nip[0] != '0';

static string Hash(byte[] content) => Convert.ToBase64String(SHA256.HashData(content));

// e.g. 20250625-SO-2C3E6C8000-B675CF5D68-07
static string Reference(string kind) =>
    $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(5))}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(1))}";

// CRC-8, polynomial 0x07, start 0, over the ASCII characters — the check digits of a KSeF number.
static byte Crc8(string text)
{
    byte crc = 0;
    foreach (var raw in Encoding.ASCII.GetBytes(text))
    {
        crc ^= raw;
        for (var bit = 0; bit < 8; bit++)
            crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0x07) : (byte)(crc << 1);
    }
    return crc;
}

sealed record Authentication(string ReferenceNumber, string Nip);

sealed class Session(string referenceNumber, string nip, byte[] key, byte[] iv)
{
    public string ReferenceNumber { get; } = referenceNumber;
    public string Nip { get; } = nip;
    public byte[] Key { get; } = key;
    public byte[] Iv { get; } = iv;
    public bool Closed { get; set; }
    public ConcurrentDictionary<string, SessionInvoice> Invoices { get; } = new();
}

sealed record Invoice(InvoiceSummary Summary, string? BuyerNip, DateOnly IssueDate, string Xml, DateTimeOffset Acquired);
