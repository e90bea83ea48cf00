// Stand-in for the NBP exchange-rate table API (api.nbp.pl). It serves what
// PrileNix.Infrastructure Dictionaries/NbpClient.cs calls: GET /api/exchangerates/tables/a/{from}/{to}/?format=json,
// answering table A for each working day (Mon–Fri, up to today) with rates computed from a small
// fixed table of base rates varied by the day; a range without a table answers 404 "Brak danych"
// as NBP does. Point the host at it with the setting Nbp:BaseUrl (e.g. http://127.0.0.1:5081).
using System.Globalization;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5081");
var app = builder.Build();

// Code, name (as NBP writes it) and base mid rate in PLN for one unit.
(string Code, string Name, decimal Mid)[] currencies =
[
    ("USD", "dolar amerykański", 3.9500m),
    ("EUR", "euro", 4.3000m),
    ("CHF", "frank szwajcarski", 4.5000m),
    ("GBP", "funt szterling", 5.0500m),
    ("CZK", "korona czeska", 0.1720m),
    ("SEK", "korona szwedzka", 0.3800m),
    ("NOK", "korona norweska", 0.3700m),
    ("DKK", "korona duńska", 0.5760m),
    ("JPY", "jen (Japonia)", 0.0265m),
    ("UAH", "hrywna (Ukraina)", 0.0950m),
];

app.MapGet("/api/exchangerates/tables/a/{from}/{to}", (string from, string to) =>
{
    if (!DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
        || !DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
        || start > end)
        return Results.Text("400 BadRequest - Błędny zakres dat / Invalid date range", statusCode: 400);
    if (end.DayNumber - start.DayNumber >= 93)
        return Results.Text("400 BadRequest - Przekroczony limit 93 dni / Limit of 93 days has been exceeded", statusCode: 400);

    var today = DateOnly.FromDateTime(DateTime.UtcNow);
    var tables = new List<object>();
    for (var day = start; day <= end && day <= today; day = day.AddDays(1))
    {
        if (!HasTable(day))
            continue;
        tables.Add(new
        {
            table = "A",
            no = string.Create(CultureInfo.InvariantCulture, $"{Ordinal(day):000}/A/NBP/{day.Year}"),
            effectiveDate = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            rates = currencies.Select((c, i) => new { currency = c.Name, code = c.Code, mid = MidOf(c.Mid, i, day) }).ToArray(),
        });
    }

    return tables.Count == 0
        ? Results.Text("404 NotFound - Not Found - Brak danych", statusCode: 404)
        : Results.Json(tables);
});

app.Run();

// NBP publishes no table on Saturdays and Sundays.
static bool HasTable(DateOnly day) => day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

// The table number counts the tables of the year up to and including the day.
static int Ordinal(DateOnly day)
{
    var count = 0;
    for (var d = new DateOnly(day.Year, 1, 1); d <= day; d = d.AddDays(1))
        if (HasTable(d))
            count++;
    return count;
}

// The base rate moved by up to ±2% in a fixed pattern of the day and the currency, 4 decimals.
static decimal MidOf(decimal mid, int index, DateOnly day)
    => decimal.Round(mid * (1m + ((day.DayNumber * (index + 3) + index * 7) % 41 - 20) / 1000m), 4);
