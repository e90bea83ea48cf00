/*
 * Customer-side health snapshot: version, company and user counts, plugins, an optional last
 * backup time, and errors since Since with a grouped breakdown.
 */
using System;
using System.Collections.Generic;

namespace PrileNix.Contracts.Licensing;

/// <summary>L-17: musteri-taraf saglik baslik capsule'u.</summary>
public sealed record PublisherHeartbeat(
    string            Version,
    int               Companies,
    int               ActiveUsers,
    IReadOnlyList<string> Plugins,
    DateTimeOffset?   LastBackupAt,
    DateTimeOffset    Since,
    int               Errors,
    IReadOnlyList<PublisherErrorGroup> ErrorGroups);

/// <summary>
/// One error group, keyed by source, category, template and exception type, with its count and the
/// time it last occurred.
/// </summary>
public sealed record PublisherErrorGroup(
    string Source, string Category, string Template,
    string ExceptionType, int Count, DateTimeOffset LastAt);
