/*
 * Registers the license HTTP routes on two surfaces: the main API, with license status, a notice
 * and the current maintenance announcement, and the operator panel, which installs and manages the
 * license and also handles mail settings, maintenance announcements and the host version. Each
 * panel action that changes the license calls the matching service first, writes an audit entry
 * under the caller's name, then rebuilds the whole status through StatusAsync. The client
 * therefore gets the updated state in the same response. If the service call throws, no audit
 * entry is written and no status is returned.
 */
using System.Net.Mail;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using PrileNix.Contracts.Api;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Installation;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Plugins;
using PrileNix.Licensing;

namespace PrileNix.Api.Endpoints;

/// <summary>
/// Litsenziya, onlayn ulanish, pochta va ta'mirlash e'lonlarini boshqaruvchi endpointlar.
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>
    /// Litsenziya holati, bildirishnomasi va ta'mirlash e'lonini o'qish.
    /// </summary>
    public static void MapLicenseEndpoints(this IEndpointRouteBuilder api)
    {
        // Routes in this group sit under /license and carry the License tag; the maintenance route
        // below is mapped on api itself, so it is not under /license.
        var group = api.MapGroup("/license").WithTags("License");

        // The root status route is gated by the core.license.view permission string and returns
        // the same object that the panel's GET /license builds.
        group.MapGet("/", StatusAsync).RequirePermission("core.license.view");

        // Bildirishnoma har bir kirgan foydalanuvchiga ko'rinadi, 'core.license.view'
        // huquqi talab qilinmaydi.
        group.MapGet("/notice", (LicenseService license) => license.Notice()).RequireAuthorization();

        // HOZIR QO'LLANILAYOTGAN ta'mirlash e'lonining o'zi; e'lon bo'lmasa 204.
        api.MapGet("/maintenance", async (MaintenanceService maintenance, CancellationToken ct)
                => await maintenance.CurrentAsync(ct) is { } current
                    ? Results.Ok(current)
                    : Results.NoContent()
            ).RequireAuthorization().WithTags("Maintenance");
    }

    /// <summary>Operator paneli tomoni: litsenziya va uni boshqaruvi.</summary>
    public static void MapOperatorLicenseEndpoints(this IEndpointRouteBuilder panel)
    {
        // Uses the same StatusAsync as the main API, so the panel and the API share one response
        // shape.
        panel.MapGet("/license", StatusAsync);

        // Installs license content sent by the operator, audits the result, and answers with the
        // refreshed status.
        panel.MapPost("/license", async (
            InstallLicenseRequest request,
            ClaimsPrincipal principal,
            LicenseService license,
            LicenseLimits limits,
            PluginCatalog catalog,
            OnlineLicense online,
            ISystemLog log,
            CancellationToken ct) =>
        {
            // When the principal has no identity name, the audit entry and the service both record
            // the literal "operator".
            var operatorName = principal.Identity?.Name ?? "operator";
            var licenseData = await license.InstallAsync(request.Content, operatorName, ct);
            // The audit arguments are the customer, the model, the expiry as yyyy-MM-dd or "-"
            // when there is none, and the plugin ids joined with ", ", so plugins a and b give "a,
            // b"; the with expression sets UserName on a copy of the event.
            log.Write(SystemLogEvent.Audit("core.license", "Audit.core.license_installed",
                    licenseData.CustomerName,
                    licenseData.Model.ToString(),
                    licenseData.ExpiresOn?.ToString("yyyy-MM-dd") ?? "-",
                    string.Join(", ", licenseData.Plugins))
                with { UserName = operatorName });
            // Built after InstallAsync returns, so the status reflects the newly installed
            // license.
            return await StatusAsync(license, limits, catalog, online, ct);
        });

        // Onlayn litsenziyani ulash.
        panel.MapPost("/license/online", async (
            ActivateOnlineLicenseRequest request,
            ClaimsPrincipal principal,
            OnlineLicense online,
            LicenseService license,
            LicenseLimits limits,
            PluginCatalog catalog,
            ISystemLog log,
            CancellationToken ct) =>
        {
            var operatorName = principal.Identity?.Name ?? "operator";
            // The activation key and server from the request go to OnlineLicense; the returned
            // Server may be null and is then logged as "-".
            var result = await online.ActivateAsync(
                request.ActivationKey, request.Server, operatorName, ct);
            log.Write(SystemLogEvent.Audit("core.license", "Audit.core.license_online_activated",
                    result.Server ?? "-")
                with { UserName = operatorName });
            return await StatusAsync(license, limits, catalog, online, ct);
        });

        // Server bilan tekshirish (uzilgan tarmoqdan keyin ham tasdiq yangilash).
        panel.MapPost("/license/online/refresh", async (
            OnlineLicense online,
            LicenseService license,
            LicenseLimits limits,
            PluginCatalog catalog,
            CancellationToken ct) =>
        {
            // Refresh writes no audit entry; it only rechecks with the server and returns the
            // status.
            await online.RefreshAsync(ct);
            return await StatusAsync(license, limits, catalog, online, ct);
        });

        // Onlayn ulanishni uzish.
        panel.MapDelete("/license/online", async (
            ClaimsPrincipal principal,
            OnlineLicense online,
            LicenseService license,
            LicenseLimits limits,
            PluginCatalog catalog,
            ISystemLog log,
            CancellationToken ct) =>
        {
            var operatorName = principal.Identity?.Name ?? "operator";
            // Disconnect runs before the audit entry, so a failed disconnect leaves no log record.
            await online.DisconnectAsync(operatorName, ct);
            log.Write(SystemLogEvent.Audit("core.license", "Audit.core.license_online_disconnected")
                with { UserName = operatorName });
            return await StatusAsync(license, limits, catalog, online, ct);
        });

        // Davriy tekshirishni yoqish yoki o'chirish.
        panel.MapPut("/license/online/heartbeat", async (
            SetHeartbeatRequest request,
            ClaimsPrincipal principal,
            OnlineLicense online,
            LicenseService license,
            LicenseLimits limits,
            PluginCatalog catalog,
            ISystemLog log,
            CancellationToken ct) =>
        {
            var operatorName = principal.Identity?.Name ?? "operator";
            // The audit key depends on the requested flag: heartbeat_on when enabling,
            // heartbeat_off when disabling.
            await online.SetHeartbeatAsync(request.Enabled, operatorName, ct);
            log.Write(SystemLogEvent.Audit("core.license",
                    request.Enabled ? "Audit.core.heartbeat_on" : "Audit.core.heartbeat_off")
                with { UserName = operatorName });
            return await StatusAsync(license, limits, catalog, online, ct);
        });

        // Platformaning o'z xabar tizimi qanday xizmat orqali yuborishi.
        panel.MapGet("/mail", (InstallationMail mail, CancellationToken ct) => mail.GetAsync(ct));

        // Saves the mail settings and returns what SaveAsync produced as the response body; a null
        // Host is logged as "-".
        panel.MapPut("/mail", async (
            SaveInstallationMailRequest request, ClaimsPrincipal principal,
            InstallationMail mail, ISystemLog log, CancellationToken ct) =>
        {
            var saved = await mail.SaveAsync(request, ct);
            log.Write(SystemLogEvent.Audit("core.installation",
                    "Audit.core.installation_mail_saved", saved.Host ?? "-")
                with { UserName = principal.Identity?.Name ?? "operator" });
            return saved;
        });

        panel.MapPost("/mail/test", async (
            TestInstallationMailRequest request, InstallationMail mail,
            IStringLocalizer localizer, CancellationToken ct) =>
        {
            if (!MailAddress.TryCreate(request.To?.Trim(), out var to))
                throw new DomainException("installation_mail_to_invalid");
            // Sinov xabarini ham o'sha tilda yuboradi: operator u yetib borganini
            // darhol ko'rgach, o'zi bilgan tilda javob qaytsin.
            await mail.SendAsync(to.Address, null,
                localizer["InstallationMail.TestSubject"],
                localizer["InstallationMail.TestBody"], ct);
            // Returns 204 only after SendAsync completes; a send failure propagates instead.
            return Results.NoContent();
        });

        // Operator paneli uchun alohida nusxasi — asosiy yo'ldagisi bilan bir xil
        // javob beradi.
        panel.MapGet("/maintenance", async (MaintenanceService maintenance, CancellationToken ct)
                => await maintenance.CurrentAsync(ct) is { } current
                    ? Results.Ok(current)
                    : Results.NoContent());
        // Returns whatever AnnounceAsync yields, passing the caller's name, or "operator" when
        // there is none, as the announcer.
        panel.MapPut("/maintenance", (AnnounceMaintenanceRequest request, ClaimsPrincipal principal,
                MaintenanceService maintenance, CancellationToken ct)
            => maintenance.AnnounceAsync(request, principal.Identity?.Name ?? "operator", ct));
        // Cancels the current announcement and always answers 204 with no body.
        panel.MapDelete("/maintenance", async (MaintenanceService maintenance, CancellationToken ct) =>
        {
            await maintenance.CancelAsync(ct);
            return Results.NoContent();
        });

        // O'rnatilgan host versiyasi — liga o'z versiyasini mos qo'yish uchun ko'rsatadi.
        panel.MapGet("/version", () => new { Version = HostVersion.Current });
    }

    /// <summary>
    /// Builds the combined status from the license service, the loaded plugin catalog, the usage
    /// limits and the online link. The panel and the API both call it after every change.
    /// </summary>
    private static async Task<LicenseStatusDto> StatusAsync(
        LicenseService license, LicenseLimits limits, PluginCatalog catalog,
        OnlineLicense online, CancellationToken ct)
    {
        // License is read once, so the DTO, DaysLeft and ReadOnlyFrom all work from the same
        // snapshot.
        var current = license.License;
        // Plugins are sorted by display name, ignoring case, in the current culture, so "beta" and
        // "Alpha" come out as Alpha, beta. Each plugin is marked available when it needs no
        // license or the license covers its id.
        var plugins = catalog.Loaded
            .OrderBy(p => p.Manifest.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new LicensePluginDto(p.Manifest.Id, p.Manifest.Name,
                p.Manifest.RequiresLicense,
                // Litsenziya talab qilmaydigan plugin hammaga ochiq.
                !p.Manifest.RequiresLicense || license.Covers(p.Manifest.Id))
                // Taqsimot toifasi haqiqiy manba — operator paneli shu bilan bir
                // qatorda taqsimotini ham bevosita ko'rsata oladi.
                { Distribution = p.Manifest.Distribution })
            .ToList();
        // DaysLeft is computed from the license snapshot against license.Today. ReadOnlyFrom
        // depends only on the snapshot. The online state is awaited last, after the active-user
        // count.
        return new LicenseStatusDto(
            license.InstallationId,
            license.State,
            current,
            license.Error,
            PrileNix.Licensing.LicenseTerms.DaysLeft(current, license.Today),
            PrileNix.Licensing.LicenseTerms.ReadOnlyFrom(current),
            // Bitta soʻrov davomida ikki marta bazaga tushmaslik uchun hisob bir marta olinadi.
            await limits.ActiveUsersAsync(ct),
            limits.Databases,
            plugins,
            license.InstalledAt,
            license.InstalledBy)
            // Onlayn ulanish holati ham shu javobga qo'shiladi.
            { Online = await online.StatusAsync(ct) };
    }
}
