// Stand-in for the Ministry of Finance's VAT white-list API (wl-api.mf.gov.pl). It serves what
// PrileNix.Finance.Server Infrastructure/WhiteListVerifier.cs calls: GET /api/check/nip/{nip}/bank-account/{account}?date=yyyy-MM-dd,
// answering {"result":{"accountAssigned":"TAK"|"NIE","requestId":…,"requestDateTime":…}}: "TAK" for a pair
// it is given, "NIE" for any other. As the real service, it answers 400 with a code and a message
// for a malformed NIP (10 digits with a valid check digit), account (26 digits, a valid IBAN
// after PL) or date.
// The pairs come from the setting Accounts, "NIP:ACCOUNT" each, e.g. --Accounts:0=5260250274:61109010140000071219812874,
// or from a JSON file { "Accounts": [ … ] } given with --AccountsFile=path (read at start).
// Point the host at it with the setting Finance:WhiteListUrl (e.g. http://127.0.0.1:5084).
using System.Globalization;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["AccountsFile"] is { Length: > 0 } file)
    builder.Configuration.AddJsonFile(Path.GetFullPath(file), optional: false);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5084");
var app = builder.Build();

var pairs = app.Configuration.GetSection("Accounts").GetChildren()
    .Select(c => c.Value).OfType<string>().ToHashSet();

app.MapGet("/api/check/nip/{nip}/bank-account/{account}", (string nip, string account, string? date) =>
{
    if (string.IsNullOrEmpty(date))
        return Refuse("WL-101", "Pole 'data' nie może być puste.");
    if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        return Refuse("WL-102", "Pole 'data' ma nieprawidłowy format.");
    if (nip.Length != 10)
        return Refuse("WL-113", $"Pole 'NIP' ma nieprawidłową długość. Wymagane 10 znaków ({nip}).");
    if (!nip.All(char.IsAsciiDigit))
        return Refuse("WL-114", $"Pole 'NIP' zawiera niedozwolone znaki. Wymagane tylko cyfry ({nip}).");
    if (!ValidNip(nip))
        return Refuse("WL-115", $"Nieprawidłowy NIP ({nip}).");
    if (account.Length != 26)
        return Refuse("WL-109", $"Pole 'numer konta' ma nieprawidłową długość. Wymagane 26 znaków ({account}).");
    if (!account.All(char.IsAsciiDigit))
        return Refuse("WL-110", $"Pole 'numer konta' zawiera niedozwolone znaki. Wymagane tylko cyfry ({account}).");
    if (!ValidAccount(account))
        return Refuse("WL-111", $"Nieprawidłowy numer konta bankowego ({account}).");

    var now = DateTime.Now;
    return Results.Json(new
    {
        result = new
        {
            accountAssigned = pairs.Contains($"{nip}:{account}") ? "TAK" : "NIE",
            requestDateTime = now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            requestId = $"{Guid.NewGuid():N}"[..5] + "-" + now.ToString("HHmmss", CultureInfo.InvariantCulture),
        },
    });
});

app.Run();

static IResult Refuse(string code, string message) => Results.Json(new { code, message }, statusCode: 400);

// The NIP check digit: weights 6 5 7 2 3 4 5 6 7 over the first nine digits, modulo 11.
static bool ValidNip(string nip)
{
    int[] weights = [6, 5, 7, 2, 3, 4, 5, 6, 7];
    var sum = weights.Select((w, i) => w * (nip[i] - '0')).Sum() % 11;
    return sum != 10 && sum == nip[9] - '0';
}

// The account as an IBAN: the 24 digits after the check digits, then PL (25 21) and the check digits, modulo 97 is 1.
static bool ValidAccount(string account) =>
    (account[2..] + "2521" + account[..2]).Aggregate(0, (rest, digit) => (rest * 10 + digit - '0') % 97) == 1;
