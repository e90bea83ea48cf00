/*
 * Registers the HTTP routes for printing documents and for managing company data. Render, check,
 * variant, definition and engine-sample routes need only an authenticated user, and so does the
 * company logo route. Settings and preview, templates and company data each sit behind their own
 * named permission. Render and preview turn the caller's role claims into a permission set through
 * PermissionsAsync and pass it to PrintService. Most handlers only bind route and body values,
 * call one service method and wrap the outcome as a file, a DTO, 404 or 204.
 */
using System.Security.Claims;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Primitives;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Menu;
using PrileNix.Contracts.Printing;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Company;
using PrileNix.Infrastructure.Menu;
using PrileNix.Infrastructure.Printing;
using PrileNix.Infrastructure.Security;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Druk dokumentów: rendering, kontrola przed drukiem, szablony,
/// ustawienia druku oraz dane firmy (logo, kolejność menu, konta bankowe).
/// </summary>
public static class PrintEndpoints
{
    /// <summary>
    /// Extension method meant to run once at startup; bank-account routes are built from the
    /// company group, so they inherit its core.company.manage requirement without declaring it
    /// again.
    /// </summary>
    public static void MapPrintEndpoints(this IEndpointRouteBuilder api)
    {
        // Rendering dokumentu: uprawnienia użytkownika (z ról) przekazywane
        // do silnika druku
        api.MapGet("/print/{definition}/{id:guid}", async (
            string definition, Guid id, string? lang, Guid? variant,
            ClaimsPrincipal principal, PermissionService permissions,
            PrintService print, CancellationToken ct) =>
        {
            // Resolved from role claims on every request, so changes to role permissions apply to
            // the next render without a new sign-in.
            var permission = await PermissionsAsync(principal, permissions, ct);
            // A null lang or variant is forwarded unchanged, leaving the language and variant
            // choice to RenderAsync.
            var result = await print.RenderAsync(definition, id, lang, permission, ct,
                variant);
            // Name, content type and bytes all come from the render result, so this route serves
            // any output format the engine produces.
            return Results.File(result.Content, result.ContentType, result.FileName);
        }).RequireAuthorization().WithTags("Printing");

        // Kontrola przed pobraniem: null gdy druk pójdzie,
        // inaczej przyczyna (545) – UI zaraz informuje zamiast pobierać plik
        api.MapGet("/print/{definition}/{id:guid}/check", async (
            string definition, Guid id, PrintService print,
            IStringLocalizer localizer, CancellationToken ct) =>
        {
            // A null blocker means printing can proceed; otherwise its code picks a localized
            // message.
            var blocker = await print.CheckAsync(definition, id, ct);
            // The message key is "Error." plus the blocker code, and the blocker's arguments fill
            // its placeholders, so a code of X reads the Error.X resource.
            return blocker is null
                ? new PrintCheckDto(true, null, null)
                : new PrintCheckDto(false, blocker.Code, localizer["Error." + blocker.Code, blocker.Arguments]);
        }).RequireAuthorization().WithTags("Printing");

        // Warianty druku definicji dokumentu (591, np. etykieta zwykła /
        // zewnętrzna) dla wyboru w dialogu druku
        api.MapGet("/print/{definition}/variants", (string definition,
            PrintService print, CancellationToken ct)
            => print.VariantsAsync(definition, ct)).RequireAuthorization().WithTags("Printing");

        // Przykładowy obsługiwany szablon silnika, do ściągnięcia z formularza
        // szablonu; nieznany silnik 404
        api.MapGet("/print/engines/{engine}/sample", (string engine,
            PrintService print) => print.SampleTemplate(engine) is { } sample
            ? Results.Text(sample, "text/plain; charset=utf-8")
            : Results.NotFound()).RequireAuthorization().WithTags("Printing");

        // Ekrany druku filtrują akcje druku po uprawnieniach
        api.MapGet("/print/definitions", async (ClaimsPrincipal principal,
            PermissionService permissions, PrintService print, CancellationToken ct) =>
            await print.GetDefinitionsAsync(await PermissionsAsync(principal, permissions, ct), ct))
            .RequireAuthorization().WithTags("Printing");

        // Admin (571): uprawnienie konfiguracji druku
        var admin = api.MapGroup("/admin/print").WithTags("Printing")
            .RequirePermission("core.print.manage");

        // Replaces the print settings of one definition, and any error from SaveSettingsAsync
        // escapes before the 204.
        admin.MapPut("/{definition}", async (string definition, PrintSettingsDto settings,
            PrintService print, CancellationToken ct) =>
        {
            await print.SaveSettingsAsync(definition, settings, ct);
            return Results.NoContent();
        });

        // Podgląd wydruku: te same zmienne co przy wydruku,
        // z przykładowym dokumentem zamiast wskazanego
        admin.MapGet("/{definition}/preview", async (string definition, string lang,
            Guid? variant, ClaimsPrincipal principal,
            PermissionService permissions, PrintService print, CancellationToken ct) =>
        {
            var permission = await PermissionsAsync(principal, permissions, ct);
            // Passing null instead of a document id makes RenderAsync use its sample document,
            // while permissions and variant are resolved as for a real print.
            var result = await print.RenderAsync(definition, null, lang, permission,
                ct, variant);
            // The preview returns the same file form as the real render, so the browser handles
            // both alike.
            return Results.File(result.Content, result.ContentType, result.FileName);
        });

        // Szablony dokumentu (wersjonowane; druk używa aktywnego)
        var templates = api.MapGroup("/admin/print/{definition}/templates").WithTags("Printing")
            .RequirePermission("core.print.templates.manage");

        // Lists the stored versions, including inactive ones.
        templates.MapGet("/", async (string definition, PrintService print,
            CancellationToken ct) =>
            await print.GetTemplatesAsync(definition, ct));

        // Each POST adds a new version rather than overwriting one, records the author from the
        // sub claim, and answers 200 with the id wrapped in CreatedResponse.
        templates.MapPost("/", async (string definition, SavePrintTemplateRequest request,
            ClaimsPrincipal principal, PrintService print, CancellationToken ct) =>
            Results.Ok(new CreatedResponse(
                await print.AddTemplateVersionAsync(definition, request, UserId(principal), ct))));

        templates.MapPost("/{id:guid}/activate", async (string definition, Guid id,
            PrintService print, CancellationToken ct) =>
        {
            // Makes the chosen version the one printing uses; the definition from the route is
            // passed too, so a template id under another definition is left to
            // ActivateTemplateAsync to handle.
            await print.ActivateTemplateAsync(definition, id, ct);
            return Results.NoContent();
        });

        // Logo firmy (530): dla każdego zalogowanego (553, logo użyte w szablonie
        // wydrukowym bez konta firmy); wspólne dla ekranu ustawień i wydruku
        api.MapGet("/company/logo", async (HttpContext http, CompanyService service,
            CancellationToken ct) =>
        {
            // A null or zero-length logo both end in 404, so the first byte is read only when at
            // least one byte exists.
            var logo = await service.GetLogoAsync(ct);
            if (logo is not { Length: > 0 }) return Results.NotFound();

            // Treść zmienia się tylko przy wgraniu nowego logo
            http.Response.Headers.CacheControl = "private, max-age=300";
            // The content type is decided from the first byte alone: 0x89 is served as PNG, any
            // other value as JPEG.
            return Results.File(logo, logo[0] == 0x89 ? "image/png" : "image/jpeg");
        }).RequireAuthorization().WithTags("Printing");

        // Ustawienia firmy (530): konto firmy (uprawnienie admina)
        var company = api.MapGroup("/admin/company").WithTags("Printing")
            .RequirePermission("core.company.manage");

        company.MapGet("/", async (CompanyService service, CancellationToken ct) =>
            await service.GetAsync(ct));

        // Kolejność grup nawigacji (708, admin)
        company.MapGet("/menu-order", async (MenuOrderService service, CancellationToken ct) =>
            await service.GetAsync(ct));

        company.MapPut("/menu-order", async (SaveMenuOrderRequest request,
            MenuOrderService service, CancellationToken ct) =>
        {
            // Only the group order from the request is saved; other request fields are not read
            // here.
            await service.SaveAsync(request.Groups, ct);
            return Results.NoContent();
        });

        company.MapPut("/", async (CompanySettingsDto request,
            CompanyService service, CancellationToken ct) =>
        {
            await service.SaveAsync(request, ct);
            return Results.NoContent();
        });

        // Logo tylko jako odrębna akcja (dataUrl z obrazem)
        company.MapPut("/logo", async (UploadLogoRequest request, CompanyService service,
            CancellationToken ct) =>
        {
            // The data URL string goes to SetLogoAsync as sent, and parsing it into image bytes
            // happens there.
            await service.SetLogoAsync(request.DataUrl, ct);
            return Results.NoContent();
        });

        company.MapGet("/logo", async (CompanyService service, CancellationToken ct) =>
        {
            // Same lookup and first-byte type rule as the public logo route, but this admin route
            // sets no cache header.
            var logo = await service.GetLogoAsync(ct);
            return logo is { Length: > 0 }
                ? Results.File(logo, logo[0] == 0x89 ? "image/png" : "image/jpeg")
                : Results.NotFound();
        });

        // Konta bankowe firmy (581): admin firmy
        var bank = company.MapGroup("/bank-accounts");

        bank.MapGet("/", async (CompanyService service, CancellationToken ct) =>
            await service.GetBankAccountsAsync(ct));

        // Returns whatever CreateBankAccountAsync produces as the response body.
        bank.MapPost("/", async (SaveBankAccountRequest request, CompanyService service,
            CancellationToken ct) =>
            await service.CreateBankAccountAsync(request, ct));

        bank.MapPut("/{id:guid}", async (Guid id, SaveBankAccountRequest request,
            CompanyService service, CancellationToken ct) =>
            await service.UpdateBankAccountAsync(id, request, ct));

        bank.MapDelete("/{id:guid}", async (Guid id, CompanyService service,
            CancellationToken ct) =>
        {
            // Answers 204 once the delete call completes.
            await service.DeleteBankAccountAsync(id, ct);
            return Results.NoContent();
        });

    }

    /// <summary>
    /// Collects every "role" claim value; a principal with no role claims passes an empty sequence
    /// to GetForRolesAsync.
    /// </summary>
    private static async Task<IReadOnlySet<string>> PermissionsAsync(ClaimsPrincipal principal,
        PermissionService permissions, CancellationToken ct)
        => await permissions.GetForRolesAsync(principal.FindAll("role").Select(c => c.Value), ct);

    /// <summary>
    /// Throws if the sub claim is missing or is not a GUID, which makes the template POST fail
    /// before any version is stored.
    /// </summary>
    private static Guid UserId(ClaimsPrincipal principal)
        => Guid.Parse(principal.FindFirstValue("sub")!);
}
