using System.Collections.Generic;

namespace PrileNix.Contracts.Lists;

/// <summary>POST …/check 응답 — 진단 + 레이아웃.</summary>
public sealed record ListLayoutCheckResponse(
    ListLayout Layout,
    IReadOnlyList<string> RemovedPaths);
