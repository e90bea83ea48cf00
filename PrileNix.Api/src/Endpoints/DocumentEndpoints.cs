/*
 * Registers the admin routes for document types under /admin/documents, every one gated by the
 * core.documents.manage permission and delegating to DocumentTypeService. Routes that change a
 * numbering scope or a next counter also write audit entries through Audit.Write, with the
 * caller's identity name and before and after values. The scope preview route takes the same
 * request as the scope apply route but writes no audit entry and is marked WithoutTransaction.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Logs;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Api.Endpoints;

public static class DocumentEndpoints
{
    public static void MapDocumentEndpoints(this IEndpointRouteBuilder api)
    {
        var admin = api.MapGroup("/admin/documents").WithTags("Documents")
            .RequirePermission("core.documents.manage");

        admin.MapGet("/", async (DocumentTypeService types, CancellationToken ct) =>
            await types.GetAsync(ct));

        admin.MapPut("/{key}", async (string key, SaveDocumentTypeRequest request, HttpContext http, DocumentTypeService types, CancellationToken ct) =>
        {
            // The full list is read before saving only to capture this key's current scope. An
            // unknown key gives null, and then no audit entry is written.
            var current = await types.GetAsync(ct);
            var before = current.FirstOrDefault(t => t.Key == key)?.Scope;
            await types.SaveAsync(key, request, ct);
            // Audits only when the request carries a scope that differs from the stored one. For
            // example, stored A and requested B is audited, while requested null or requested A is
            // not.
            if (request.Scope is { } after && before is not null && after != before.Value)
            {
                Audit.Write(http, "documents.scope", true, http.User.Identity?.Name, key, before.ToString(), after.ToString());
            }
            return Results.NoContent();
        });
        // Returns the service's preview result without writing any audit entry.
        admin.MapPost("/scope/preview", async (ApplyNumberingScopeRequest request, DocumentTypeService types, CancellationToken ct) =>
            await types.PreviewScopeAsync(request, ct)).WithoutTransaction();
        admin.MapPost("/scope", async (ApplyNumberingScopeRequest request, HttpContext http, DocumentTypeService types, CancellationToken ct) =>
        {
            // Writes one audit entry per returned change, writing a null After as an empty string.
            // The same change list becomes the response body.
            var changes = await types.ApplyScopeAsync(request, ct);
            foreach (var change in changes)
            {
                Audit.Write(http, "documents.scope", true, http.User.Identity?.Name,
                    change.Key, change.Before, change.After ?? "");
            }
            return changes;
        });
        admin.MapPut("/{key}/options", async (string key, SaveDocumentTypeOptionsRequest request, DocumentTypeService types, CancellationToken ct) =>
        {
            await types.SaveOptionsAsync(key, request, ct);
            return Results.NoContent();
        });
        // Only the Enabled flag from the body is forwarded.
        admin.MapPut("/{key}/enabled", async (string key, SaveDocumentTypeEnabledRequest request, DocumentTypeService types, CancellationToken ct) =>
        {
            await types.SetEnabledAsync(key, request.Enabled, ct);
            return Results.NoContent();
        });
        // DELETE calls ResetAsync with the key rather than a removal method.
        admin.MapDelete("/{key}", async (string key, DocumentTypeService types, CancellationToken ct) =>
        {
            await types.ResetAsync(key, ct);
            return Results.NoContent();
        });

        // شمارنده‌های یک نوع برگه و تنظیم شمارندهٔ بعدی
        admin.MapGet("/{key}/counters", async (string key, DocumentTypeService types, CancellationToken ct) =>
            await types.GetCountersAsync(key, ct));

        admin.MapPut("/{key}/counter", async (string key, SaveDocumentCounterRequest request, HttpContext http, DocumentTypeService types, CancellationToken ct) =>
        {
            // SetNextAsync supplies the before and after values itself. Every call that returns
            // from it is audited, even if both values are equal.
            var (before, after) = await types.SetNextAsync(key, request, ct);
            Audit.Write(http, "documents.next", true, http.User.Identity?.Name, key, before, after);
            return Results.NoContent();
        });

        // پیش‌نمایش فوری الگوی شماره‌گذاری تنظیمات: الگوی فرم مستقیماً می‌آید
        admin.MapPost("/{key}/preview", async (string key, SaveDocumentTypeRequest request, DocumentTypeService types, CancellationToken ct) =>
            await types.PreviewAsync(key, request, ct)).WithoutTransaction();
    }
}
