// Stand-in for the publisher's licence server that the host reaches at its Publisher:Server
// setting (PrileNix.Infrastructure Licensing/OnlineLicense.cs). It answers every call the host makes with a refusal
// in the form the host reads, and never issues a licence, token or signature:
//   POST /public/publisher/activate  -> 404, PublisherCodes.UnknownKey: no key is known here
//                                       (the host reports DomainErrorCodes.PublisherKeyUnknown)
//   GET  /public/publisher/license   -> 401, the token is refused ("publisher_token_revoked")
//   POST /public/publisher/heartbeat -> 401, the token is refused ("publisher_token_revoked")
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5082");
var app = builder.Build();

// Must equal PublisherCodes.UnknownKey, the HTTP status the host reads as an unknown activation key.
const int UnknownKey = StatusCodes.Status404NotFound;

app.MapPost("/public/publisher/activate", () => Results.Problem(
    "The activation key is not known to this publisher.", statusCode: UnknownKey, title: "unknown_key"));
app.MapGet("/public/publisher/license", () => Results.Unauthorized());
app.MapPost("/public/publisher/heartbeat", () => Results.Unauthorized());

app.Run();
