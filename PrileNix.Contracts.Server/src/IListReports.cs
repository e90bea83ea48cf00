using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Server;

/// <summary>Reports built from a list: checked, previewed, exported or written to a file for the user they run for.</summary>
public interface IListReports
{
    /// <summary>The lists the user may report on: key and title key.</summary>
    IReadOnlyList<KeyValuePair<string, string>> Lists(ListReportUser user);

    /// <summary>The definition as the user may run it, and what had to be dropped from it.</summary>
    ListReportCheck Check(ListReportDefinition definition, ListReportUser user);

    Task<ListReportPreview> PreviewAsync(ListReportDefinition definition, string title, ListFilter? listFilter, string language, ListReportUser user, CancellationToken cancellationToken);

    Task<ListExportResponse> ExportAsync(ListReportDefinition definition, string title, ListFilter? listFilter, ListExportFormat format, string language, ListReportUser user, CancellationToken cancellationToken);

    /// <summary>The report as a file of at most <paramref name="maxBytes"/>; null when it has no rows.</summary>
    Task<ListReportFile?> WriteAsync(ListReportDefinition definition, string title, ListExportFormat format, string language, ListReportUser user, int maxBytes, CancellationToken cancellationToken);
}

/// <summary>The user a report runs for: their id, the name printed on it and their permissions.</summary>
public sealed record ListReportUser(Guid UserId, string Name, IReadOnlySet<string> Permissions);

/// <summary>A report definition as the user may run it, and the parts that were dropped.</summary>
public sealed record ListReportCheck(ListReportDefinition Definition, IReadOnlyList<string> Removed);

/// <summary>A written report file and the number of rows it holds.</summary>
public sealed record ListReportFile(string FileName, string ContentType, byte[] Content, long Rows);
