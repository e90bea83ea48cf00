namespace PrileNix.Contracts.Dashboard;

/// <summary>Result of a dashboard import.</summary>
public sealed record DashboardImportResponse(
    DashboardLayout Layout,
    IReadOnlyList<string> Removed);
