/*
 * Record that carries a built list query's SQL text, optional count SQL, parameter values,
 * resolved columns and links.
 */
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Lists;

public sealed record BuiltListQuery(
    string Sql,
    string? CountSql,
    IReadOnlyList<object?> Parameters,
    IReadOnlyList<ResolvedListPath> Columns,
    IReadOnlyList<ListLinkModel> Links);
