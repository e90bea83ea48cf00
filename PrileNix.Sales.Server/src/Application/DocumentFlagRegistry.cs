/*
 * Narrows the flag definitions declared by modules to those with a valid key and an available
 * plugin, keeping one definition per key. ForUser lists them sorted by key, marking whether the
 * current user may give each. EnsureAllowed rejects requested flags that are unknown, not
 * permitted, or not declared for the document type. Both use the same permission check on
 * "permission" claims.
 */
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Флаги документа, объявленные модулями: каждый объявляет свои
/// <see cref="SalesDocumentFlagDefinition"/>, и ими помечается выданный документ.
/// </summary>
public sealed class DocumentFlagRegistry(
    IEnumerable<SalesDocumentFlagDefinition> definitions,
    IPluginAvailability? plugins = null,
    IHttpContextAccessor? http = null)
{
    /// <summary>
    /// Recomputed on each access. With no plugin service every definition counts as available, and
    /// for a repeated key DistinctBy keeps the first definition met.
    /// </summary>
    private IEnumerable<SalesDocumentFlagDefinition> Available =>
        definitions.Where(d => SalesDocumentFlagDefinition.IsValidKey(d.Key)
            && (plugins?.IsAvailable(d) ?? true))
        .DistinctBy(d => d.Key, StringComparer.Ordinal);

    /// <summary>
    /// MayGive needs both the flag's own permission and the general issue permission.
    /// </summary>
    public IReadOnlyList<SalesDocumentFlagDto> ForUser() =>
        Available.OrderBy(d => d.Key, StringComparer.Ordinal)
            .Select(d => new SalesDocumentFlagDto(d.Key, d.LabelKey, d.Types)
            {
                MayGive = May(d.Permission) && May("sales.documents.issue")
            }).ToList();

    public void EnsureAllowed(IEnumerable<string>? flags, SalesDocumentType type)
    {
        // Available has already removed repeated keys, so ToDictionary does not meet a duplicate.
        var byKey = Available.ToDictionary(d => d.Key, StringComparer.Ordinal);
        // Null input means no flags. Entries are trimmed, null or blank ones are dropped, and
        // repeats are checked once, so [" a", "a", null] checks only "a".
        foreach (var key in (flags ?? Array.Empty<string>())
                     .Select(f => f?.Trim() ?? "")
                     .Where(f => f.Length > 0)
                     .Distinct(StringComparer.Ordinal))
        {
            // A flag the user lacks permission for raises the same error as a missing one.
            if (!byKey.TryGetValue(key, out var definition) || !May(definition.Permission))
                throw new DomainException("document_flag_unknown", key);
            if (!definition.Types.Contains(type))
                throw new DomainException("document_flag_type", key);
        }
    }

    /// <summary>
    /// Без <paramref name="permission"/> и без пользователя в контексте
    /// флаг разрешён.
    /// </summary>
    private bool May(string? permission) =>
        permission is null || http?.HttpContext?.User.HasClaim("permission", permission) != false;
}
